/*
 * Holds the rolling series of readings for one charted device. Construction fills the series with
 * ten points. Device is still null at that moment, so each of those points has value 0 and the
 * current time. After GraphViewModel sets Device, each timer tick calls UpdateData. That call
 * trims old points from the front and appends one reading taken from the device's current Value,
 * so the bound line series moves forward in time.
 */
using System;
using Dorvevik.Shared.UI;
using Telerik.Windows.Data;

namespace Dorvevik.GraphModule
{
    public class GraphItemViewModel : Telerik.Windows.Controls.ViewModelBase
    {
        #region Constructors

        /// <summary>
        /// Window size used both for the initial fill and for trimming in UpdateData.
        /// </summary>
        private const int MAXRANGE = 10;

        public GraphItemViewModel()
        {
            DataRange = MAXRANGE;
            FillData();
        }

        #endregion

        #region Variables

        private RadObservableCollection<ItemInfo> data;
        private DeviceViewModel device;
        private DateTime lastDate;

        #endregion

        #region Properties

        public RadObservableCollection<ItemInfo> Data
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

        public int DataRange { get; set; }

        public DeviceViewModel Device
        {
            get
            {
                return device;
            }
            set
            {
                if (this.device != value)
                {
                    this.device = value;
                    this.OnPropertyChanged("Device");
                }
            }
        }
        #endregion

        #region UI Methods

        /// <summary>
        /// Builds the collection completely and only then assigns it to Data, so a single Data
        /// change notification is raised.
        /// </summary>
        private void FillData()
        {
            var col = new RadObservableCollection<ItemInfo>();
            this.lastDate = DateTime.Now;
            for (int i = 0; i < DataRange; i++)
            {
                this.lastDate = DateTime.Now;
                col.Add(this.CreateBusinessObject());
            }
            
            this.Data = col;
        }

        /// <summary>
        /// Reads the device's current Value by casting Device to the view model class that matches
        /// its Type. A Type outside the listed cases leaves Value at its default of 0, and a null
        /// Device gives 0.00. Each point is stamped with lastDate.
        /// </summary>
        protected virtual ItemInfo CreateBusinessObject()
        {
            ItemInfo info = new ItemInfo();

            if (this.Device != null)
            {
                switch (this.Device.Type)
                {
                    case DeviceType.T0_Fan: 
                    case DeviceType.T0_Pump:
                        info.Value = ((RPMDeviceViewModelCalvelin)Device).Value;
                        break;
                    case DeviceType.Pump:                   
                    case DeviceType.Fan:
                        info.Value = ((RPMDeviceViewModel)this.Device).Value;
                        break;
                    case DeviceType.Temp:
                    case DeviceType.Power:
                        info.Value = ((TempDeviceViewModel)this.Device).Value;
                        break;
                }
            }

            if (this.Device==null)
            {
                info.Value = 0.00;
            }
            info.Time = this.lastDate;

            return info;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Separate Update from Fill
        /// </summary>
        internal void UpdateData()
        {
            this.lastDate = DateTime.Now;
            // Change notifications are held back until ResumeNotifications, so the bound series
            // sees the removals and the addition as one update.
            Data.SuspendNotifications();
            if (Data.Count>MAXRANGE)
            {
                // The loop bound re-reads Data.Count as items are removed, so removal stops at
                // MAXRANGE items. Example: with 12 points, two are removed and the add leaves 11.
                // At steady state each call drops one of 11 points and adds one, so the series
                // keeps 11.
                for (int i=0;i<= Data.Count - MAXRANGE;i++)
                {
                    Data.RemoveAt(0);
                }
            }
            this.Data.Add(this.CreateBusinessObject());
            Data.ResumeNotifications();
        }
        #endregion
    }

    /// <summary>
    /// Plain data point; AddSeries binds Time as the category and Value as the value. Its
    /// properties raise no change notification, so a point keeps the values it had when added.
    /// </summary>
    public class ItemInfo
    {
        #region Variables

        private DateTime _time;
        private double _value;

        #endregion

        #region Properties

        public DateTime Time
        {
            get { return this._time; }
            set
            { this._time = value;
            }
        }

        public double Value
        {
            get { return this._value; }
            set
            {
                this._value = value;
 
            }
        }

        #endregion
    }
}
