using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

using Telerik.Windows.Data;
using Telerik.Windows.Controls;

using Dorvevik.Shared.UI;


namespace Dorvevik.ResourceModule
{
    /// <summary>
    /// Charts the CPU load device and shows the device named by its Controller.
    /// </summary>
    class CPUViewModel : ViewModelBase,
        IHandle<UpdateModuleEvent>
    {
        DeviceViewModel tempDevice = null;
        BarChartViewModel loadChart = null;

        public CPUViewModel()
        {
            LoadChart = new BarChartViewModel();

            LoadDeviceViewModel loadVM = null;
            // Polls on a background task until the device list is filled, a CPU load device
            // exists and its controller is known. It subscribes only after that, so
            // UpdateModuleEvent is not handled before then.
            Task task = new Task(() =>
            {
                while (CommonVM.AllDeviceList.Count == 0)
                {
                    System.Threading.Thread.Sleep(500);
                }
                // find_load_vm sleeps 500 ms on each miss, so this loop does not spin; it keeps
                // polling until a device is found.
                while (loadVM == null)
                {
                    loadVM = this.find_load_vm();
                }
                while (true)
                {
                    TempDevice = CommonVM.Manager.GetDeviceVM(loadVM.Controller);
                    if (TempDevice != null)
                    {
                        break;
                    }
                    // The controller lookup retries every 1500 ms.
                    System.Threading.Thread.Sleep(1500);
                }
                LoadChart.Device = loadVM;
                SharedUIMain.EventAggr.Subscribe(this);
            });

            task.Start();
        }

        /// <summary>
        /// Takes the first CPU load device in list order and returns the manager's view
        /// model for its ID, which may be null.
        /// </summary>
        LoadDeviceViewModel find_load_vm()
        {
            System.Diagnostics.Debug.WriteLine("find_load_vm: Enter");
            List<DeviceViewModel> loads = CommonVM.AllDeviceList.Where(p => p.GetType() == typeof(LoadDeviceViewModel)).ToList();
            if (loads != null && loads.Count > 0)
            {
                System.Diagnostics.Debug.WriteLine("find_load_vm: loads != null && loads.Count > 0");
                List<DeviceViewModel> cpus = loads.Where(p => p.SubType == SubDeviceType.CPU).ToList();
                if (cpus != null && cpus.Count > 0)
                {
                    System.Diagnostics.Debug.WriteLine("find_load_vm: cpus != null && cpus.Count > 0" + cpus[0].Name);
                    return (LoadDeviceViewModel)CommonVM.Manager.GetDeviceVM(cpus[0].ID);
                }
            }
            System.Threading.Thread.Sleep(500);
            return null;
        }

        public CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }

        public DeviceViewModel TempDevice
        {
            get { return this.tempDevice; }
            set
            {
                if (tempDevice != value)
                {
                    tempDevice = value;
                    OnPropertyChanged("TempDevice");
                }
            }
        }

        public BarChartViewModel LoadChart
        {
            get { return this.loadChart; }
            set
            {
                if (loadChart != value)
                {
                    loadChart = value;
                    OnPropertyChanged("LoadChart");
                }
            }
        }

        private void UpdateChartUI(Guid devID, Type type, DeviceViewModel devVM = null) {
            if (type == typeof(LoadDeviceViewModel))
            {
                LoadDeviceViewModel loadVM = null;
                if (devVM == null)
                {
                    loadVM = (LoadDeviceViewModel) CommonVM.Manager.GetDeviceVM(devID);
                }
                else
                {
                    loadVM = (LoadDeviceViewModel)devVM;
                }
                // Sets the chart device and its controller device together, under one lock as a
                // reload runs this in parallel, so both refer to the same load device.
                if (loadVM != null && loadVM.SubType == SubDeviceType.CPU)
                {
                    lock (this)
                    {
                        TempDevice = CommonVM.Manager.GetDeviceVM(loadVM.Controller);
                        LoadChart.Device = loadVM;
                    }
                }
            }
        }

        #region IHandle Implementation

        public void Handle(UpdateModuleEvent message) {
            if (message.IsReload)
            {
                Parallel.ForEach(CommonVM.AllDeviceList, (devVM) =>
                {
                    UpdateChartUI(devVM.ID, devVM.GetType(), devVM);
                });
            }
            else if (message.DeviceID != Guid.Empty)
            {
                // Single-device updates are looked up only while either value is unset.
                if (LoadChart.Device == null || TempDevice == null)
                {
                    UpdateChartUI(message.DeviceID, message.Type, null);
                }
            }
        }

        #endregion
    }
}
