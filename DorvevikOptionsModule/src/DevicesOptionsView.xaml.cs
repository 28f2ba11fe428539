/*
 * Code-behind for the devices options view; it only loads the XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Resources;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Navigation;

namespace Dorvevik.OptionsModule
{
    public partial class DevicesOptionsView : UserControl
    {
        public DevicesOptionsView()
        {
            InitializeComponent();
        }
    }
}
