/*
 * A WPF user control that exposes one string dependency property, RpmConnectedTo, which callers
 * can set or bind.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Interaction logic for InfoControl.xaml
    /// </summary>
    public partial class InfoControl : UserControl
    {
        /// <summary>
        /// Registered as RpmConnectedTo. Until a value is set, it reads "Hello World!".
        /// </summary>
        public static DependencyProperty RpmConnectedToProperty = DependencyProperty.Register("RpmConnectedTo", typeof(String), typeof(InfoControl), new PropertyMetadata("Hello World!"));

        public InfoControl()
        {
            InitializeComponent();
        }

        public String RpmConnectedTo
        {
            get { return (string)GetValue(RpmConnectedToProperty); }
            set { SetValue(RpmConnectedToProperty, value); }
        }
    }
}
