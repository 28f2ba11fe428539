/*
 * Builds the view from its XAML and gives each AFPView instance its own new AFPViewModel as data
 * context.
 */
using System.Windows;
using System.Windows.Controls;
using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    /// <summary>
    /// Interaction logic for AFPView.xaml
    /// </summary>
    public partial class AFPView : UserControl
    {
        public AFPView()
        {
            this.InitializeComponent();
            this.DataContext = new AFPViewModel();
        }
    }
}
