/*
 * Code-behind for the About view. The constructor publishes the running assembly's version as a
 * bindable Version string, and a hyperlink click hands its address to Process.Start.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;


using System.Reflection;

using Dorvevik.Shared.UI;
namespace Dorvevik.OptionsModule
{
    public partial class AboutOptionsView : UserControl
    {
        /// <summary>
        /// Defaults to "0.0" until the constructor replaces it.
        /// </summary>
        public static readonly DependencyProperty VersionProperty =
        DependencyProperty.Register("Version", typeof(string), typeof(AboutOptionsView), new PropertyMetadata("0.0"));
        public AboutOptionsView()
        {
            InitializeComponent();
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            this.Version = ver.Major.ToString() + "." + ver.Minor.ToString() + "." + ver.Build.ToString();
        }

        public string Version
        {
            get { return (string)GetValue(VersionProperty); }
            set { SetValue(VersionProperty, value); }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation as handled once the absolute URI has been passed to
            // Process.Start.
            e.Handled = true;
        }
    }
}
