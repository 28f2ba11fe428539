/*
 * Holds one entry of a device list: a display name, a one-byte channel, a device type, an
 * old-version flag and a collection of child entries of the same class. The Name and Channel
 * setters pass the property name to the base class's OnPropertyChanged; Type, IsOldVersion and
 * Children are plain auto-properties.
 */
using System;
using System.Collections.ObjectModel;

namespace Dorvevik.Bootloader
{
    public class DeviceInfo : BaseViewModel
    { 
        /// <summary>
        /// When only a name is given, the channel is 0xFF and the type is NotPresent; Children
        /// stays null until it is assigned.
        /// </summary>
        public DeviceInfo(string name, byte channel = 0xFF, Utils.DeviceType type = Utils.DeviceType.NotPresent )
        {
            mName = name;
            Type = type;
            mChannel = channel;
        
        }
        private string mName;
        /// <summary>
        /// Friendly name of the device
        /// </summary>
        public string Name
        {
            get
            {
                return mName;
            }

            set
            {
                mName = value;
                OnPropertyChanged("Name");
            }
        }

        private byte mChannel;
        public byte Channel
        {
            get
            {
                return mChannel;
            }

            set
            {
                mChannel = value;
                OnPropertyChanged("Channel");
            }
        }

        
        public System.Collections.ObjectModel.ObservableCollection<DeviceInfo> Children { get; set; }

        /// <summary>
        /// Device Type, ie cooling, lighting or firmware
        /// </summary>
        public Utils.DeviceType Type { get; set; }

        public bool IsOldVersion { get; set; }

    }
}
