/*
 * Turns the OCP checkbox into a DisableOCP parameter on a copy of the power device model, and
 * publishes it as a backend update. A reset button publishes a ResetToDefaults request, then asks
 * for the module to reload. OcpMode_Set lets other code set the box without publishing anything.
 */
namespace Dorvevik.ResourceModule
{
    using System.Collections.Generic;

    using System.Windows;
    using System.Windows.Controls;

    using Dorvevik.Shared;
    using Dorvevik.Shared.UI;
    using System.Threading;

    /// <summary>
    /// Interaction logic for PowerView.xaml
    /// </summary>
    public partial class PowerView : UserControl
    {
        private PowerViewModel pvm;
        private bool ignore;

        public PowerView()
        {
            this.pvm = new PowerViewModel(this);

            InitializeComponent();

            this.OcpMode.Checked += new RoutedEventHandler(this.OcpMode_Checked);
            // Both events share one handler, which reads IsChecked to tell them apart.
            this.OcpMode.Unchecked += new RoutedEventHandler(this.OcpMode_Checked);

            this.DataContext = this.pvm;
        }

        public void OcpMode_Set(bool state)
        {
            // The box shows the inverse of state. Example: the box is unchecked and state is
            // false, so the box changes and Unchecked fires; ignore becomes true so that event is
            // skipped.
            this.ignore = ((!state) != this.OcpMode.IsChecked.GetValueOrDefault() || this.OcpMode.IsChecked == null);
            this.OcpMode.IsChecked = !state;
        }

        private void OcpMode_Checked(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            if (this.ignore)
            {
                this.ignore = false;
                return;
            }

            Model data = new Model(pvm.CommonVM.PowerDevice);
            // A null IsChecked counts as checked and gives 1; unchecked gives 2.
            if(((CheckBox)sender).IsChecked ?? true)
            {
                data.Parameter["DisableOCP"] = 1;
            }
            else
            {
                data.Parameter["DisableOCP"] = 2;
            }

            SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = data });
            // This blocks the UI thread for 50 ms between the two identical publishes.
            System.Threading.Thread.Sleep(50);
            SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = data });//適応が遅れたら推奨
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Sent on a copy, so that the reset is not sent again with the device's later writes.
            Model data = new Model(pvm.CommonVM.PowerDevice);
            data.Parameter["ResetToDefaults"] = 1234;
            SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = data });
            SharedUIMain.EventAggr.Publish(new UpdateModuleEvent { DeviceID = SharedUIMain.Inst.CommonVM.PowerDevice.Udid, IsReload = true });
        }
    }
}
