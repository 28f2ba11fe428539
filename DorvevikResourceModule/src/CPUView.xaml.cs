/*
 * Builds the view from its XAML and gives each CPUView instance its own new CPUViewModel as data
 * context.
 */
using System.Windows;
using System.Windows.Controls;
using Dorvevik.Shared.UI;

using Telerik.Windows.Data;
using Telerik.Windows.Controls;

namespace Dorvevik.ResourceModule
{
    /// <summary>
    /// Interaction logic for CPUView.xaml
    /// </summary>
    public partial class CPUView : UserControl
    {
        public CPUView()
        {
            this.InitializeComponent();
            this.DataContext = new CPUViewModel();
        }
    }
}
