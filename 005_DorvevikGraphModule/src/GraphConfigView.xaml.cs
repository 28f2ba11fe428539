using System.Windows.Controls;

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
            InitializeComponent();
        }
    }
}
