/*
 * Feeds a bar chart from a load device's Values: a dispatcher timer started in the constructor
 * rebuilds every point in Data each 500 ms. Data is created once by FillData and then edited in
 * place, so views built over it keep following it. FillData runs while dataRange is still 0, so
 * the chart starts empty and gets its points at the first tick after a device with Values is
 * known.
 */
using System;
using System.Windows;

using Telerik.Windows.Data;
using Telerik.Windows.Controls;

using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    class BarChartViewModel : ViewModelBase
    {
        RadObservableCollection<SystemLoadInfo> data;
        LoadDeviceViewModel device;

        /// <summary>
        /// DispatcherTimer raises Tick on the dispatcher of the thread that created it, so OnTimer
        /// edits Data there even if Device was set from another thread.
        /// </summary>
        System.Windows.Threading.DispatcherTimer timer;
        DateTime lastDate;
        Random random = new Random();
        int dataRange;

        public BarChartViewModel()
        {
            this.timer = new System.Windows.Threading.DispatcherTimer();
            this.timer.Interval = TimeSpan.FromMilliseconds(500);
            this.timer.Tick += new EventHandler(OnTimer);
            FillData();
            StartTimer();
        }

        #region Device property
        public LoadDeviceViewModel Device
        {
            get { return this.device; }
            set
            {
                if (this.device != value)
                {
                    this.device = value;

                    if (value != null && value.Values != null)
                    {
                        // The point count is fixed when Device is assigned (or, for a device that
                        // has no values yet, at the first tick that has them), so later changes to
                        // the Values length don't change it. For example, 8 values give points 0
                        // to 7.
                        dataRange = value.Values.Length;
                    }

                    OnPropertyChanged("Device");
                }
            }
        }

        #endregion

        #region Data property
        public RadObservableCollection<SystemLoadInfo> Data
        {
            get { return this.data; }
            set
            {
                if (this.data != value)
                {
                    this.data = value;
                    this.OnPropertyChanged("Data");
                }
            }
        }
        #endregion

        #region Methods
        public void StartTimer()
        {
            this.timer.Start();
        }

        public void StopTimer()
        {
            this.timer.Stop();
        }

        private void FillData() 
        {
            RadObservableCollection<SystemLoadInfo> data = new RadObservableCollection<SystemLoadInfo>();

            for (int i = 0; i < dataRange; i++)
            {
                data.Add(this.CreateBusinessObject(i));
            }
			
            this.Data = data;
        }

        private void OnTimer(object sender, EventArgs e)
        {
            this.lastDate = this.lastDate.AddMilliseconds(500);
            if (dataRange == 0 && device != null && device.Values != null)
                dataRange = device.Values.Length;

            // Holds back the collection's change events for the remove and insert pairs below
            // until ResumeNotifications.
            this.Data.SuspendNotifications();

            for (int i = 0; i < dataRange; i++)
            {
                // On the first filled tick Data is empty, so each point is only inserted: with
                // dataRange 3, Data grows from 0 to 3 items, and later ticks swap the item at each
                // index.
                if (this.Data.Count > i) {
                    this.Data.RemoveAt(i);
                }
                this.Data.Insert(i, this.CreateBusinessObject(i));
            }

            this.Data.ResumeNotifications();
        }

        private SystemLoadInfo CreateBusinessObject(int i)
        {
            SystemLoadInfo item = new SystemLoadInfo();
            // If Values has shrunk since dataRange was fixed, the extra indexes get a point with
            // Value 0 and Count 0.
            if (i < device.Values.Length)
            {
                item.Value = device.Values[i];
                item.Count = i;
            }

            return item;
        }
        #endregion
    }

    public class SystemLoadInfo
    {
        int _count;
        double _value;

        public int Count
        {
            get { return _count; }
            set { _count = value; }
        }

        public double Value
        {
            get { return this._value; }
            set { _value = value; }
        }
    }
}
