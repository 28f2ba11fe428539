using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    public partial class NotifyControl : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first, because the XAML bindings to this control's
        /// properties are created there.
        /// </summary>
        public NotifyControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Picks the program the alarm runs.
        /// </summary>
        private void btnExecuteBrowse_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            if (dlg.ShowDialog() == true)
            {
                RunFilePath = dlg.FileName;
            }
        }

        /// <summary>
        /// Runs the chosen program once, as the alarm would; a bad path is only logged.
        /// </summary>
        private void btnTestRun_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(RunFilePath, "");
            }
            catch (System.Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }

        /// <summary>
        /// The alarm settings are already in the device's view model; this writes them into the
        /// current profile.
        /// </summary>
        private void saveEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SharedUIMain.Inst.CommonVM.CurrentProfile != null)
                {
                    SharedUIMain.Inst.ProfileManager.Save();
                }
            }
            catch (System.Exception ex)
            {
                SharedUIMain.Logging(ex.ToString());
            }
        }
    }

}
