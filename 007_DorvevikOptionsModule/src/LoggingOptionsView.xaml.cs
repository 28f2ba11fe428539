using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using System.Resources;

using System.Xml.Serialization;

using Dorvevik.Shared.UI;

namespace Dorvevik.OptionsModule
{
    public partial class LoggingOptionsView : UserControl
    {
        /// <summary>
        /// Only loads the markup; the logging behaviour is in LoggingOptionsViewModel.
        /// </summary>
        public LoggingOptionsView()
        {
            InitializeComponent();
        }
    }
}
