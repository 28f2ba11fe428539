using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    /// <summary>
    /// Interaction logic for ConfigView.xaml
    /// </summary>
    public partial class ConfigView : UserControl
    {
        public ConfigView()
        {
            // Loads the XAML markup; named elements stay null until this call returns.
            this.InitializeComponent();
            // The view model must exist before the first OpenConfigEvent, so it is made with the view.
            this.DataContext = new ConfigViewModel();
        }
    }
}
