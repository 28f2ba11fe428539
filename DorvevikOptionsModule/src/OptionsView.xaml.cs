/*
 * Code-behind for the main options view. Its constructor creates a resource manager for the entry
 * assembly's Option resources and reads the selected culture, then loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;

using System.Reflection;
using System.Resources;
using Telerik.Windows.Controls.Navigation;

using Dorvevik.Shared.UI;

namespace Dorvevik.OptionsModule
{
    public partial class OptionsView : UserControl
    {
        public OptionsView()
        {
            var rm = new ResourceManager("Dorvevik.Resources.Option.Option", Assembly.GetEntryAssembly());
            var ci = SelectedCulture.ReadReg();
            
            InitializeComponent();
        }
    }
}
