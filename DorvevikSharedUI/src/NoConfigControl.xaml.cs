/*
 * Shows a panel bound to a new, empty DeviceViewModel of its own, and reads one localized string
 * into a property on the control itself.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Reflection;
using System.Resources;
using System.Globalization;

namespace Dorvevik.Shared.UI
{
	/// <summary>
	/// Interaction logic for NoConfigControl.xaml
	/// </summary>
	public partial class NoConfigControl : System.Windows.Controls.UserControl {
		public NoConfigControl() {
            InitializeComponent();

            DeviceViewModel deviceVM = new DeviceViewModel();

            this.DataContext = deviceVM;

            ResourceManager rm = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
            CultureInfo culture = SelectedCulture.ReadReg();

            strDeviceModify = rm.GetString("strDeviceModify", culture);
		}

        /// <summary>
        /// This is an auto-property on the control rather than on the view model; it is set after
        /// InitializeComponent and raises no change notification.
        /// </summary>
        public string strDeviceModify { get; set; }
	}
}
