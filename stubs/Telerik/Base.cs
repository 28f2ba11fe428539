// Plain stand-in for Telerik UI for WPF (a third-party UI library that cannot be had here):
// view-model base, command, batching collection, theme and tree helpers. Only the members the
// project calls exist; their behaviour is worked out from the callers.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.ChartView")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Charting")]
[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls.Gauge")]

namespace Telerik.Windows
{
    public delegate void RadRoutedEventHandler(object sender, RadRoutedEventArgs e);

    public class RadRoutedEventArgs : RoutedEventArgs
    {
        public RadRoutedEventArgs(RoutedEvent routedEvent, object source) : base(routedEvent, source) { }
    }
}

// These two namespaces are only imported by the project; a namespace needs a type to exist.
namespace Telerik.Windows.Controls.Navigation { internal static class NamespacePlaceholder { } }
namespace Telerik.Windows.Controls.Primitives { internal static class NamespacePlaceholder { } }

namespace Telerik.Windows.Controls
{
    /// <summary>Base of the view models. A data contract with references kept, because the
    /// profiles are saved with DataContractSerializer and the derived contracts keep references.</summary>
    [DataContract(IsReference = true)]
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises PropertyChanged at once, on the calling thread.</summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Raises PropertyChanged with the name of the property in <c>() => Property</c>.</summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            OnPropertyChanged(((MemberExpression)propertyExpression.Body).Member.Name);
        }
    }

    /// <summary>A command running an action, optionally guarded by a predicate.</summary>
    public class DelegateCommand : ICommand
    {
        readonly Action<object> execute;
        readonly Predicate<object> canExecute;

        public DelegateCommand(Action<object> execute) : this(execute, null) { }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>Re-queried whenever WPF suggests it, so the predicate is asked again.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);
    }

    /// <summary>Application theme. Themes are not drawn by this stand-in.</summary>
    public class Theme { }

    public class Expression_DarkTheme : Theme { }

    public static class StyleManager
    {
        public static Theme ApplicationTheme { get; set; }
    }

    public static class ParentOfTypeExtensions
    {
        /// <summary>The nearest ancestor of type T (visual parent first, else logical parent), or null.</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            for (DependencyObject p = GetParent(element); p != null; p = GetParent(p))
            {
                if (p is T found)
                    return found;
            }
            return null;
        }

        static DependencyObject GetParent(DependencyObject d)
        {
            DependencyObject parent = d is Visual ? VisualTreeHelper.GetParent(d) : null;
            return parent ?? LogicalTreeHelper.GetParent(d);
        }
    }
}

namespace Telerik.Windows.Data
{
    /// <summary>An ObservableCollection whose notifications can be held back: between
    /// SuspendNotifications and ResumeNotifications nothing is raised, and Resume raises one
    /// Reset (with Count and Item[]) if anything changed meanwhile.</summary>
    public class RadObservableCollection<T> : ObservableCollection<T>
    {
        bool suspended;
        bool changedWhileSuspended;

        public void SuspendNotifications()
        {
            suspended = true;
        }

        public void ResumeNotifications()
        {
            suspended = false;
            if (!changedWhileSuspended)
                return;
            changedWhileSuspended = false;
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (suspended)
                changedWhileSuspended = true;
            else
                base.OnCollectionChanged(e);
        }

        protected override void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (suspended)
                changedWhileSuspended = true;
            else
                base.OnPropertyChanged(e);
        }
    }
}
