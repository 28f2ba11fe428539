/*
 * Watches the device list for the AFP subtype: an AFP load device becomes the device behind
 * LoadChart, and an AFP temperature device becomes TempDevice. The constructor subscribes to
 * UpdateModuleEvent and then scans every current device. A reload event rescans them all, while an
 * event for one device is looked up through the manager only while either slot is still empty.
 * Both scans run UpdateChartUI on pool threads through Parallel.ForEach.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;
using Telerik.Windows.Data;

using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    /// <summary>
    /// Tracks the AFP load device for the chart and the AFP temperature device.
    /// </summary>
    class AFPViewModel : ViewModelBase,
        IHandle<UpdateModuleEvent>
    {
        /// <summary>
        /// Built with the view model, so its timer is already running before any AFP load device is
        /// found; the chart stays empty until Device is set.
        /// </summary>
        AFPChartViewModel loadChart = new AFPChartViewModel();

        DeviceViewModel tempDevice = null;

        public AFPViewModel()
        {
            SharedUIMain.EventAggr.Subscribe(this);
            // With several AFP devices of one kind, the one assigned last wins, and parallel order
            // is not list order.
            Parallel.ForEach(CommonVM.AllDeviceList, (devVM) =>
            {
                UpdateChartUI(devVM.ID, devVM.GetType(), devVM);
            });
        }

        #region Properties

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

        public AFPChartViewModel LoadChart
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

        #endregion

        private void UpdateChartUI(Guid devID, Type type, DeviceViewModel devVM = null)
        {
            // Exact runtime types are compared, so a subclass of either device view model matches
            // neither branch.
            if (type == typeof(LoadDeviceViewModel))
            {
                LoadDeviceViewModel loadVM = null;
                // A null devVM, as Handle passes for a single device, means the view model is
                // fetched from the manager by ID; a null result is ignored below.
                if (devVM == null)
                {
                    loadVM = (LoadDeviceViewModel)CommonVM.Manager.GetDeviceVM(devID);
                }
                else
                {
                    loadVM = (LoadDeviceViewModel)devVM;
                }
                if (loadVM != null && loadVM.SubType == SubDeviceType.AFP)
                {
                    LoadChart.Device = loadVM;
                }
            }
            else if (type == typeof(TempDeviceViewModel))
            {
                TempDeviceViewModel tempDev = null;
                if (devVM == null)
                {
                    tempDev = (TempDeviceViewModel)CommonVM.Manager.GetDeviceVM(devID);
                }
                else
                {
                    tempDev = (TempDeviceViewModel)devVM;
                }
                if (tempDev != null && tempDev.SubType == SubDeviceType.AFP)
                {
                    TempDevice = tempDev;
                }
            }
        }

        #region IHandle Implementation

        public void Handle(UpdateModuleEvent message)
        {
            if (message.IsReload)
            {
                Parallel.ForEach(CommonVM.AllDeviceList, (devVM) =>
                {
                    UpdateChartUI(devVM.ID, devVM.GetType(), devVM);
                });
            }
            else if (message.DeviceID != Guid.Empty)
            {
                // Once both slots are filled, single-device events change nothing; only a reload
                // can replace them.
                if (LoadChart.Device == null || TempDevice == null)
                {
                    UpdateChartUI(message.DeviceID, message.Type, null);
                }
            }
        }

        #endregion
    }
}
