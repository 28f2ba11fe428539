using System.Linq;
using System.Windows.Controls;
using Dorvevik.Shared.UI;

namespace Dorvevik.GraphModule
{
    /// <summary>
    /// Interaction logic for GraphConfigView.xaml
    /// </summary>
    public partial class GraphConfigView : UserControl
    {
        /// <summary>
        /// Builds the device list and statistics grid declared in the XAML.
        /// </summary>
        public GraphConfigView()
        {
            // Must run first; deviceSelList stays null until the XAML loads.
            InitializeComponent();
            // Devices already graphed start selected.
            foreach (var dev in SharedUIMain.Inst.CommonVM.GraphingDevices.ToList())
                deviceSelList.SelectedItems.Add(dev);
        }

        /// <summary>
        /// Keeps CommonVM.GraphingDevices in step with the selection; the graph adds and drops
        /// charts from that list on its next tick.
        /// </summary>
        private void deviceSelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var graphing = SharedUIMain.Inst.CommonVM.GraphingDevices;
            foreach (DeviceViewModel dev in e.RemovedItems)
                graphing.Remove(dev);
            foreach (DeviceViewModel dev in e.AddedItems)
                if (!graphing.Contains(dev))
                    graphing.Add(dev);
        }
    }
}
