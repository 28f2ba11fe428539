/*
 * Prepares TempConfigControl. The constructor fills the supplied DeviceViewModel and its Notify
 * and InfoControl members with text from the entry executable's resources, for the culture that
 * SelectedCulture.ReadReg returns, binds the view model, and then builds the XAML. Unlike
 * RPMConfigControlCalvelin, it neither stores itself on the view model nor calls
 * CreateFilteredList.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Resources;
using System.Reflection;
using System.Globalization;

namespace Dorvevik.Shared.UI {
	/// <summary>
	/// Interaction logic for TempConfigControl.xaml
	/// </summary>
	public partial class TempConfigControl : System.Windows.Controls.UserControl {
		/// <summary>
		/// DeviceVM, Notify and InfoControl are all dereferenced, so all three must be non-null.
		/// Any string missing from the resources for the chosen culture and its fallbacks is stored
		/// as null.
		/// </summary>
		public TempConfigControl(DeviceViewModel DeviceVM) {
			// Each constructed control creates its own local ResourceManager, which is not shared
			// with the other panels.
			ResourceManager rm = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
			CultureInfo culture = SelectedCulture.ReadReg();

			DeviceVM.HideDeviceText = rm.GetString("strHideDevice", culture);
			DeviceVM.strDeleteDevice = rm.GetString("strDeleteDevice", culture);
			DeviceVM.strOpenConfigPanel = rm.GetString("strOpenConfigFile", culture);
			DeviceVM.strMoveToGroup = rm.GetString("strMovetoGroup", culture);
			DeviceVM.strRPMDeviceSetup = rm.GetString("strRPMDeviceSetup", culture);
			DeviceVM.strName = rm.GetString("strName", culture);
			DeviceVM.strDeviceType = rm.GetString("strDeviceType", culture);
			DeviceVM.strGroup = rm.GetString("strGroup", culture);
			DeviceVM.strMode = rm.GetString("strMode", culture);
			DeviceVM.strRPM = rm.GetString("strRPM", culture);
			DeviceVM.strPWM = rm.GetString("strPWM", culture);
			DeviceVM.strRPMDivider = rm.GetString("strRPMDivider", culture);
			DeviceVM.strElmetecPumpSpec = rm.GetString("strElmetecPumpSpec", culture);
			DeviceVM.strNotification = rm.GetString("strNotification", culture);
			DeviceVM.strInformation = rm.GetString("strInformation", culture);
			DeviceVM.strTemperatureSensorSetup = rm.GetString("strTemperatureSensorSetup", culture);
			DeviceVM.Notify.strMinimum = rm.GetString("strMinimum", culture);
			DeviceVM.Notify.strMaximum = rm.GetString("strMaximum", culture);
			DeviceVM.Notify.strDetailsHeader = rm.GetString("strDetailsHeader", culture);
			DeviceVM.Notify.strSendAnEMail = rm.GetString("strSendAnEMail", culture);
			DeviceVM.Notify.strShutdownThePC = rm.GetString("strShutDownThePC", culture);
			DeviceVM.Notify.strRunAFile = rm.GetString("strRunAFile", culture);
			DeviceVM.Notify.strSetAllFans = rm.GetString("strSetAllFans", culture);
			DeviceVM.Notify.strTo = rm.GetString("strTo", culture);
			DeviceVM.Notify.strTriggerallRGBLEDs = rm.GetString("strTriggerallRGBLEDs", culture);
			DeviceVM.Notify.strFile = rm.GetString("strFile", culture);
			DeviceVM.Notify.strActionsHeader = rm.GetString("strActionsHeader", culture);
			DeviceVM.Notify.strBrowse = rm.GetString("strBrowse", culture);
			DeviceVM.Notify.strTest = rm.GetString("strTest", culture);
			DeviceVM.InfoControl.strMaximum = rm.GetString("strMaximum", culture);
			DeviceVM.InfoControl.strMinimum = rm.GetString("strMinimum", culture);
			DeviceVM.InfoControl.strConnected = rm.GetString("strConnected", culture);
			// As in RPMConfigControlCalvelin, both Notify texts use the header keys rather than
			// the strDetail and strAction keys.
			DeviceVM.Notify.strDetail = rm.GetString("strDetailsHeader", culture);
			DeviceVM.Notify.strAction = rm.GetString("strActionsHeader", culture);

			// Setting DataContext before InitializeComponent lets the XAML bindings attach to the
			// already filled view model as elements are created.
			this.DataContext = DeviceVM;
			InitializeComponent();
		}
	}
}
