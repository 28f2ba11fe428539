using System.Collections.ObjectModel;
using System.Runtime.Serialization;

using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// A group headed by a temperature, power or load device (TempDevice); ItemsList holds the
    /// fans and LEDs that follow it. ID is the number from the group ID list.
    /// </summary>
    [DataContract(Name = "GroupsItem", IsReference = true)]
    public class GroupsItemViewModel : ViewModelBase
    {
        private int id;
        private DeviceViewModel tempDevice;
        private ObservableCollection<DeviceViewModel> itemsList;

        [DataMember]
        public int ID
        {
            get { return id; }
            set
            {
                if (id != value)
                {
                    id = value;
                    OnPropertyChanged("ID");
                }
            }
        }

        [DataMember]
        public DeviceViewModel TempDevice
        {
            get { return tempDevice; }
            set
            {
                if (tempDevice != value)
                {
                    tempDevice = value;
                    OnPropertyChanged("TempDevice");
                }
            }
        }

        [DataMember]
        public ObservableCollection<DeviceViewModel> ItemsList
        {
            get
            {
                if (itemsList == null)
                {
                    itemsList = new ObservableCollection<DeviceViewModel>();
                }
                return itemsList;
            }
            set
            {
                itemsList = value;
                OnPropertyChanged("ItemsList");
            }
        }
    }
}
