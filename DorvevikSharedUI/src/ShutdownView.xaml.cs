/*
 * Code-behind for a Telerik RadWindow shutdown view. Its constructor only loads the XAML-defined
 * content through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Interaction logic for ShutdownView.xaml
    /// </summary>
    public partial class ShutdownView : RadWindow
    {

        public ShutdownView()
        {
            InitializeComponent();
         }

   }
}
