using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Base of the view models of the main window and the boot loader; it adds nothing to the
    /// toolkit's view-model base, which gives property-change notification.
    /// </summary>
    public class BaseViewModel : ViewModelBase
    {
    }
}
