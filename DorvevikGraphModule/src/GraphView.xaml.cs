/*
 * Gives the graph view a view model built around this control, and opens device selection in the
 * config panel when the grid is clicked.
 */
using Dorvevik.Shared.UI;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dorvevik.GraphModule
{
    /// <summary>
    /// Interaction logic for GraphView.xaml
    /// </summary>
    public partial class GraphView : UserControl
    {
        public GraphView()
        {
            InitializeComponent();

            DataContext = new GraphViewModel(this);
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A new GraphConfigView is built on each click, so its constructor re-reads
            // GraphingDevices and preselects the devices already graphed.
            SharedUIMain.EventAggr.Publish(new OpenConfigEvent() { IsOpen = true, IsCustom = true, CustomContent = new GraphConfigView() });
        }
    }
}
