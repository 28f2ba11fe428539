/*
 * Code-behind whose constructor only loads the profiles options markup through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dorvevik.OptionsModule
{
    public partial class ProfilesOptionsView : UserControl
    {
        public ProfilesOptionsView()
        {
            InitializeComponent();
        }
    }
}
