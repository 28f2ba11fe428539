/*
 * Picks the configuration panel to show in answer to OpenConfigEvent, to which it subscribes when
 * constructed. A close request clears DeviceVM and shows NoConfigControl, and a custom request
 * shows the content the event carries. Any other request looks the device up by ID in the device
 * and power lists, stores it in DeviceVM and gives it a config control chosen by its exact runtime
 * type. ConfigContent and DeviceVM raise property changes only when their value differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;
using Telerik.Windows.Data;

using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    class ConfigViewModel : ViewModelBase,
        IHandle<OpenConfigEvent>
    {
        #region Fields
        DeviceViewModel deviceVM = null;
        Control configContent = null;
        #endregion

        public CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }
        
        public DeviceViewModel DeviceVM
        {
            get { return this.deviceVM; }
            set
            {
                if (deviceVM != value)
                {
                    deviceVM = value;
                    OnPropertyChanged("DeviceVM");
                }
            }
        }

        public Control ConfigContent
        {
            get { return this.configContent; }
            set
            {
                if (configContent != value)
                {
                    configContent = value;
                    OnPropertyChanged("ConfigContent");
                }
            }
        }

        public ConfigViewModel()
        {
            SharedUIMain.EventAggr.Subscribe(this);
        }

        #region IHandle Implementation

        public void Handle(OpenConfigEvent message)
        {
            System.Diagnostics.Debug.WriteLine("Handle(OpenConfigEvent): IsOpen, IsCustom= " + (message.IsOpen == true ? "true" : "false") + ", " + (message.IsCustom == true ? "true" : "false"));

            // Both flags must be false to close; IsOpen false with ToggleOpenClose true falls
            // through and is handled like an open.
            if (message.IsOpen == false &&
                message.ToggleOpenClose == false)
            {
                // close config view
                DeviceVM = null;
                ConfigContent = new NoConfigControl();

                return;
            }

            if (message.IsCustom)
            {
                // DeviceVM is left as it was, so it may still name the device opened before.
                ConfigContent = message.CustomContent;
            }
            else
            {
                List<DeviceViewModel> allDevices = new List<DeviceViewModel>();
                // Devices are added before power entries, so if an ID is in both lists
                // FirstOrDefault returns the AllDeviceList one; an ID in neither list changes
                // nothing.
                allDevices.AddRange(SharedUIMain.Inst.CommonVM.AllDeviceList);
                allDevices.AddRange(SharedUIMain.Inst.CommonVM.PowerList);
                DeviceViewModel devVM = allDevices.FirstOrDefault(p => p.ID == message.DeviceID);
                if (devVM != null)
                {
                    DeviceVM = devVM;

                    Type type = devVM.GetType();
                    // A type not matched here still sets DeviceVM, but ConfigContent keeps showing
                    // the previous control.
                    if (type == typeof(RPMDeviceViewModel))
                    {
                        ConfigContent = new RPMConfigControl(DeviceVM);
                    }
                    else if (type == typeof(RPMDeviceViewModelCalvelin))
                    {
                        ConfigContent = new RPMConfigControlCalvelin(DeviceVM);
                    }
                    else if (type == typeof(LEDDeviceViewModel))
                    {
                        ConfigContent = new LEDConfigControl(DeviceVM);
                    }
                    else if (type == typeof(LEDDeviceViewModelCalvelin))
                    {
                        ConfigContent = new LEDConfigControlCalvelin(DeviceVM);
                    }
                    else if (type == typeof(LoadDeviceViewModel))
                    {
                        // Load and temperature devices share TempConfigControl, and the three
                        // power types below share AuxPowerConfigControl.
                        ConfigContent = new TempConfigControl(DeviceVM);
                    }
                    else if (type == typeof(TempDeviceViewModel))
                    {
                        ConfigContent = new TempConfigControl(DeviceVM);
                    }
                    else if (type == typeof(AuxPowerViewModel) || type == typeof(MainPowerViewModel) || type == typeof(OcpPowerViewModel))
                    {
                        ConfigContent = new AuxPowerConfigControl(DeviceVM);
                    }

                    System.Diagnostics.Debug.WriteLine("Handle(OpenConfigEvent): Exit, devVM = " + devVM.ToString());
                }
            }
        }
        #endregion
    }
}
