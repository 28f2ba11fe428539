/*
 * Code-behind that builds ChartControl from its XAML; the control's settings come from the
 * dependency properties in its other partial class.
 */
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;


namespace Dorvevik.Shared.UI
{
    public partial class ChartControl : UserControl
    {
        public ChartControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
