/*
 * Only loads the XAML; since no DataContext is set here, bindings use the one inherited from the
 * parent element.
 */
using System.Windows;
using System.Windows.Controls;

using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    /// <summary>
    /// Interaction logic for OCPSliderView.xaml
    /// </summary>
    public partial class OCPSliderView : UserControl
    {
        public OCPSliderView()
        {
            this.InitializeComponent();
        }
    }
}
