using System.Windows.Controls;

namespace Dorvevik.GraphModule
{
    /// <summary>
    /// Interaction logic for GraphConfigView.xaml
    /// </summary>
    public partial class GraphConfigView : UserControl
    {
        public GraphConfigView()
        {
            // Must run first; deviceSelList stays null until the XAML loads.
            InitializeComponent();
        }
    }
}
