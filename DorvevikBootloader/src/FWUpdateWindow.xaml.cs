using System;
using System.Windows;

namespace Dorvevik.Bootloader
{
    /// <summary>
    /// Interaction logic for FWUpdateWindow.xaml. The view model closes the window through
    /// RequestClose, and closing the window runs its ClosedCommand.
    /// </summary>
    public partial class FWUpdateWindow : Window
    {
        private FWUpdateViewModel viewModel;

        public FWUpdateWindow()
        {
            InitializeComponent();
            viewModel = new FWUpdateViewModel();
            viewModel.RequestClose += (sender, e) => Close();
            Closed += (sender, e) => viewModel.ClosedCommand.Execute(null);
            DataContext = viewModel;
        }

        /// <summary>
        /// TreeView.SelectedItem cannot be bound, so the selection is handed on here.
        /// </summary>
        private void DeviceTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            viewModel.SelectedNode = e.NewValue as DeviceInfo;
        }
    }
}
