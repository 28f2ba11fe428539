using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using System.Resources;

namespace Dorvevik.OptionsModule
{
    public partial class GeneralOptionsView : UserControl
    {
        /// <summary>
        /// General settings page; the constructor only loads the markup, and the Loaded handler
        /// does nothing.
        /// </summary>
        public GeneralOptionsView()
        {
            InitializeComponent();
        }

        private void ProfilesOptionsView_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // A PasswordBox cannot be bound, so the typed password is handed to the mail settings here.
            ((GeneralOptionsViewModel)DataContext).CommonVM.MailSettings.PassWord = ((PasswordBox)sender).Password;
        }
    }
}
