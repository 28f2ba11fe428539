using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    public partial class NotifyControl : UserControl
    {
        /// <summary>
        /// InitializeComponent must run first, because the XAML bindings to this control's
        /// properties are created there.
        /// </summary>
        public NotifyControl()
        {
            InitializeComponent();
        }
    }

}
