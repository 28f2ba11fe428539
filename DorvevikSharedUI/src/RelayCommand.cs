using System;

using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Command for view-model actions; it is the toolkit's delegate command under the name the
    /// view models use. The predicate, when given, decides whether the command can run.
    /// </summary>
    public class RelayCommand : DelegateCommand
    {
        public RelayCommand(Action<object> execute)
            : base(execute)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
            : base(execute, canExecute)
        {
        }
    }
}
