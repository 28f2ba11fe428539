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

        /// <summary>
        /// SelectedItems cannot be bound, so each list's selection is copied into the collection held
        /// in its Tag (CommonVM.SelectedDevices or SelectedPowerDevices), which the logging reads. Items
        /// are matched by reference: a power supply's entries share one ID.
        /// </summary>
        private void DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            System.Collections.IList target = (System.Collections.IList)((ListBox)sender).Tag;
            foreach (object item in e.RemovedItems)
            {
                for (int i = target.Count - 1; i >= 0; i--)
                {
                    if (ReferenceEquals(target[i], item)) target.RemoveAt(i);
                }
            }
            foreach (object item in e.AddedItems)
            {
                target.Add(item);
            }
        }
    }
}
