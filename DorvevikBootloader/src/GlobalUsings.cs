// The view-model base and command of this program are the Telerik ones, under the names the code uses.
global using BaseViewModel = Telerik.Windows.Controls.ViewModelBase;
global using RelayCommand = Telerik.Windows.Controls.DelegateCommand;
