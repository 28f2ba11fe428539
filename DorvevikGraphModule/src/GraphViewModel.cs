/*
 * Drives three live charts, for temperature, RPM and power, covering the devices in
 * CommonVM.GraphingDevices. ChartDeviceList and ChartList are kept index-aligned: each charted
 * device has one GraphItemViewModel at the same position. That item's Data is the ItemsSource of a
 * LineSeries tagged with the device ID. On each DispatcherTimer tick the class adds charts for new
 * devices, removes charts of devices no longer graphed, appends one reading per chart and reads
 * the interval from GCfgVM. The legend collections mirror the series and set the *ChartEnabled
 * flags; reload and UpdateGraphEvent handlers resynchronise the same structures between ticks.
 */
#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Media;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Dorvevik.Shared.UI;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.ChartView;

#endregion

namespace Dorvevik.GraphModule
{
    /// <summary>
    /// Reload events rebuild every chart; graph update events add and remove charts without
    /// appending readings.
    /// </summary>
    public class GraphViewModel : Telerik.Windows.Controls.ViewModelBase, IHandle<UpdateModuleEvent>, IHandle<UpdateGraphEvent>
    {
        #region Variables

        /// <summary>
        /// Created in the constructor that takes a GraphView; OnTimer resets its Interval from
        /// GCfgVM.TimerValue.
        /// </summary>
        private DispatcherTimer timer;
 
       
        /// <summary>
        /// Backing fields for the *ChartEnabled flags, recomputed on every tick from the legend
        /// counts.
        /// </summary>
        private bool tempChartEnabled;
        private bool rpmChartEnabled;
        private bool powerChartEnabled;
        /// <summary>
        /// Starts at 10; once a tick sees graphing devices it holds GCfgVM.TimerValue, in seconds.
        /// </summary>
        public double FinalTimerVal;
        #endregion

        #region Constructors

        /// <summary>
        /// Loads only the localized strings. Charts, legends, the timer and the event subscription
        /// are set up only by the constructor that takes a GraphView.
        /// </summary>
        public GraphViewModel()
        {
            ResourceManager rm = new ResourceManager("Dorvevik.Resources.Graph.Graph", System.Reflection.Assembly.GetEntryAssembly());
            var culture = SelectedCulture.ReadReg();
            strLinearAxis = rm.GetString("strLinearAxis", culture);
            strTempVsTime = rm.GetString("strTempVsTime", culture);
            strTime = rm.GetString("strTime", culture);
            strRPMvsTime = rm.GetString("strRPMvsTime", culture);
            strLinearAxisTemp = rm.GetString("strLinearAxisTemp", culture);
        }
        public GraphViewModel(GraphView graphView)
        {

            ResourceManager rm = new ResourceManager("Dorvevik.Resources.Graph.Graph", System.Reflection.Assembly.GetEntryAssembly());
            var culture = SelectedCulture.ReadReg();


            strLinearAxis = rm.GetString("strLinearAxis", culture);
            strTempVsTime = rm.GetString("strTempVsTime", culture);
            strTime = rm.GetString("strTime", culture);
            strRPMvsTime = rm.GetString("strRPMvsTime", culture);
            strLinearAxisTemp = rm.GetString("strLinearAxisTemp", culture);

            // GraphView must be set before CreateCharts, because AddChart adds series to its
            // TempChart, RPMChart and PowerChart.
            this.GraphView = graphView;

            // The legend collections must exist before CreateCharts, since AddLegend adds an entry
            // for each series it creates.
            TempChartLegend = new ObservableCollection<LegendInfo>();
            RPMChartLegend = new ObservableCollection<LegendInfo>();
            PowerChartLegend = new ObservableCollection<LegendInfo>();


            // Its constructor brings the shared interval in line with CommonVM.TimerReading;
            // OnTimer later reads TimerValue from it.
            GCfgVM = new GraphConfigViewModel();
     
            CreateCharts();
            FinalTimerVal = 10;
            dtMin = DateTime.Now;
            timer = new DispatcherTimer();

            // Resolution of the timer is 1000 msec
            timer.Interval = TimeSpan.FromMilliseconds(1000);

            // When the timer ticks, call the OnTimer event handler
            timer.Tick += OnTimer;

            // Starts the timer
            timer.IsEnabled = true;
            // Subscribing last means the handlers, which touch ChartDeviceList, the legends and
            // GraphView, are not reached before those exist.
            SharedUIMain.EventAggr.Subscribe(this);
        }

        #endregion
        #region Languages
        public string strLinearAxis { get; set; }
        public string strLinearAxisTemp { get; set; }
        public string strTempVsTime { get; set; }
        public string strTime { get; set; }
        public string strGraphConfigHeader { get; set; }
        public string strRPMvsTime { get; set; }
        #endregion
        #region Properties

        public DateTime dtMin { get; set; }
        public GraphConfigViewModel GCfgVM { get; set; }

        /// <summary>
        /// Resolved on every access, so it reads whatever SharedUIMain.Inst holds at that moment.
        /// </summary>
        public Dorvevik.Shared.UI.CommonViewModel CommonVM
        {
            get { return SharedUIMain.Inst.CommonVM; }
        }

        public GraphView GraphView { get; set; }
        /// <summary>
        /// Index-aligned with ChartDeviceList: position i of both lists belongs to the same device,
        /// and the removal loops rely on this.
        /// </summary>
        public ObservableCollection<GraphItemViewModel> ChartList { get; set; }
        public ObservableCollection<DeviceViewModel> ChartDeviceList { get; set; }
        public ObservableCollection<LegendInfo> TempChartLegend { get; set; }
        public ObservableCollection<LegendInfo> RPMChartLegend { get; set; }
        public ObservableCollection<LegendInfo> PowerChartLegend { get; set; }

        /// <summary>
        /// The setters raise change notification only when the value differs, so the per-tick
        /// recompute does not re-notify a chart whose state is unchanged.
        /// </summary>
        public bool TempChartEnabled
        {
            get { return tempChartEnabled; }
            set
            {
                if (tempChartEnabled != value)
                {
                    tempChartEnabled = value;
                    OnPropertyChanged("TempChartEnabled");
                }
            }
        }

        public bool RPMChartEnabled
        {
            get { return rpmChartEnabled; }
            set
            {
                if (rpmChartEnabled != value)
                {
                    rpmChartEnabled = value;
                    OnPropertyChanged("RPMChartEnabled");
                }
            }
        }

        public bool PowerChartEnabled
        {
            get { return powerChartEnabled; }
            set
            {
                if (powerChartEnabled != value)
                {
                    powerChartEnabled = value;
                    OnPropertyChanged("PowerChartEnabled");
                }
            }
        }

         
        #endregion

        #region IHandle<UpdateModuleEvent> Members

        /// <summary>
        /// Starts both lists empty and adds a chart for each current graphing device. UpdateChartUI
        /// skips devices that are already present, so repeated IDs in the source do not create
        /// duplicate charts.
        /// </summary>
        private void CreateCharts()
        {
            ChartList = new ObservableCollection<GraphItemViewModel>();
            ChartDeviceList = new ObservableCollection<DeviceViewModel>();
            foreach (var device in CommonVM.GraphingDevices)
            {
                UpdateChartUI(device.ID, device);
            }
        }



        /// <summary>
        /// Matches by ID, not by reference, so a new view model object for a device that is already
        /// charted counts as charted.
        /// </summary>
        private bool ExistsDeviceVM(DeviceViewModel deviceVM)
        {
            foreach (var dev in ChartDeviceList)
                if (dev != null && dev.ID == deviceVM.ID)
                    return true;
            return false;
        }

        /// <summary>
        /// Adds a chart for one device if it is not charted yet. When devVM is null it is looked up
        /// by ID. Unknown devices and charted ones are skipped.
        /// </summary>
        private void UpdateChartUI(Guid devID, DeviceViewModel devVM = null)
        {
            //Check if devVM has been passed
            if (devVM == null)
            {
                //Get the Device VM by ID
                devVM = CommonVM.Manager.GetDeviceVM(devID);
            }

            //Device VM should exist or return
            if (devVM == null || ExistsDeviceVM(devVM))
 
                return;

            // The device and its GraphItemViewModel are added to the two lists together, keeping
            // them index-aligned. Example: the third device charted sits at index 2 of both lists.
            ChartDeviceList.Add(devVM);
  
            // The new item's series starts with ten zero points, because Device is assigned only
            // after construction; real readings arrive through UpdateData.
            GraphItemViewModel chartVM = new GraphItemViewModel();
            chartVM.Device = devVM;
            ChartList.Add(chartVM);

            // AddChart picks the chart by type. A device it does not match keeps its list entries
            // but gets no series and no legend entry.
            AddChart(devVM, chartVM);
        }

        public void Handle(UpdateModuleEvent message)
        {
            // On reload, all lists, series and legends are cleared first. Devices are then
            // re-added one at a time through SmartDispatcher.BeginInvoke calls.
            if (message.IsReload)
            {
                ChartDeviceList.Clear();
                ChartList.Clear();
                GraphView.TempChart.Series.Clear();
                GraphView.RPMChart.Series.Clear();
                GraphView.PowerChart.Series.Clear();

               

                TempChartLegend.Clear();
                RPMChartLegend.Clear();
                PowerChartLegend.Clear();

                // A snapshot list is taken first. device is declared inside the loop, so each
                // queued lambda captures its own device rather than the last one.
                var graphingDevices = CommonVM.GraphingDevices.ToList<DeviceViewModel>();
                for (var i = 0; i < graphingDevices.Count; i++)
                {
                    var device = graphingDevices[i];
                    SmartDispatcher.BeginInvoke(() => UpdateChartUI(device.ID, device));
                }
            }
        }

        #endregion

        #region IHandle<UpdateGraphEvent> Members

        /// <summary>
        /// Does the tick's add and remove work without appending readings or changing the interval.
        /// </summary>
        public void Handle(UpdateGraphEvent message)
        {
            //Check if any of the charts have changed
            foreach (var deviceVM in CommonVM.GraphingDevices.ToList<DeviceViewModel>())
            {
                if(deviceVM!=null)
                    UpdateChartUI(deviceVM.ID, deviceVM);
            }

            //Check if any of the graphed devices have need to be deleted.
            for (var i = ChartDeviceList.Count - 1; i >= 0; i--)
            {
               // Walking backwards lets RemoveAt(i) run without shifting indices still to be
               // visited. A device is kept if any graphing device has the same ID.
               var deviceStillExists = false;
                foreach (var deviceVM in CommonVM.GraphingDevices)
                {
                    if (deviceVM != null && deviceVM.ID == ChartDeviceList[i].ID)
                    {
                        deviceStillExists = true;
                        break;
                    }
                }

                if (deviceStillExists == false)
                {
                    // RemoveChart runs first because it needs the device to find its series and
                    // legend entry. The series is detached before the item's data is cleared, and
                    // both lists drop index i together.
                    RemoveChart(ChartDeviceList[i]);
                    ChartDeviceList.RemoveAt(i);
                    ChartList[i].Data.Clear();
                    ChartList.RemoveAt(i);
                }
            }
        }

        #endregion

        /// <summary>
        /// Each tick adds missing charts and resets the interval. It then removes charts of devices
        /// no longer graphed and appends one point to each remaining chart. Last, it shows or hides
        /// each chart by whether its legend has entries. An exception is written to the console and
        /// ends only that tick.
        /// </summary>
        private void OnTimer(object sender, EventArgs e)
        {
            try
            {
                // ToList takes a snapshot of GraphingDevices, so the loop works over a fixed list
                // while charts are added.
                var graphingDevices = CommonVM.GraphingDevices.ToList<DeviceViewModel>();
                for (var i = 0;i< graphingDevices.Count;i++)
                {
                    //Check if any of the charts have changed
                    if (graphingDevices[i] != null)
                        UpdateChartUI(graphingDevices[i].ID, graphingDevices[i]); 

                    // Set inside the loop, so the interval changes only when at least one graphing
                    // device exists. Example: TimerValue 5 gives 5000 ms between ticks.
                    timer.Interval = TimeSpan.FromMilliseconds(GCfgVM.TimerValue * 1000);
                    FinalTimerVal = GCfgVM.TimerValue;
                }

                //Update the charts and remove those of devices no longer graphed
                if (ChartList.Count > 0)
                {
                    // Same backward walk as the UpdateGraphEvent handler, but each surviving chart
                    // also gets its next point.
                    for (var j = ChartDeviceList.Count - 1; j >= 0; j--)
                    {
                        var deviceStillExists = false;
                        foreach (var deviceVM in CommonVM.GraphingDevices)
                        {
                            if (deviceVM != null && deviceVM.ID == ChartDeviceList[j].ID)
                            {
                                deviceStillExists = true;
                                break;
                            }
                        }

                        if (deviceStillExists == false)
                        {
                            RemoveChart(ChartDeviceList[j]);
                            ChartDeviceList.RemoveAt(j);
                            ChartList[j].Data.Clear();
                            ChartList.RemoveAt(j);
                        }
                        else
                        {
                            // Appends the device's current reading and trims the window to the
                            // last points.
                            ChartList[j].UpdateData();
                        }
                    }
                }

                // A chart counts as enabled only while its legend has entries. A series added
                // while its chart had no Palette gets no legend entry, so that chart stays
                // disabled.
                if (TempChartLegend.Count <= 0)
                    TempChartEnabled = false;
                else
                    TempChartEnabled = true;

                if (RPMChartLegend.Count <= 0)
                    RPMChartEnabled = false;
                else
                    RPMChartEnabled = true;

                if (PowerChartLegend.Count <= 0)
                    PowerChartEnabled = false;
                else
                    PowerChartEnabled = true;
            }
            catch (Exception ex) {
                Console.WriteLine(ex.Message);
            }
        }
        
        #region Chart

        /// <summary>
        /// Finds a series by comparing its Tag with the device ID string that AddSeries set, and
        /// returns null if none matches. Every entry in chart.Series is cast to LineSeries.
        /// </summary>
        private LineSeries GetSeries(Guid id, RadCartesianChart chart, ChartMode mode)
        {
            foreach (LineSeries series in chart.Series)
            {
                if ((string)series.Tag == id.ToString())
                    return series;
            }

            return null;
        }

        /// <summary>
        /// Creates the series through the ref parameter so that AddChart gets it back. Each
        /// ItemInfo supplies Time as the category and Value as the value. The series is added to
        /// the chart before ItemsSource is bound to the item's Data collection.
        /// </summary>
        private void AddSeries(ref LineSeries seriesChart, DeviceViewModel devVM, GraphItemViewModel chartVM,
            RadCartesianChart chart)
        {
            seriesChart = new LineSeries();
            seriesChart.DisplayName = devVM.Name;
            seriesChart.Tag = devVM.ID.ToString();
            seriesChart.CategoryBinding = new PropertyNameDataPointBinding("Time");
            seriesChart.ValueBinding = new PropertyNameDataPointBinding("Value");
 
            chart.Series.Add(seriesChart);
            
            seriesChart.ItemsSource = chartVM.Data;
        }

        /// <summary>
        /// Chooses a chart by exact runtime type, since GetType() == matches no subclass.
        /// Temperature devices go to PowerChart when TempType is GPUPowerNode and to TempChart when
        /// it is Temperature. Both RPM view model classes go to RPMChart. An existing series with
        /// the same tag is returned without adding a legend entry; otherwise a series and its
        /// legend entry are created. Unmatched devices give null.
        /// </summary>
        private LineSeries AddChart(DeviceViewModel devVM, GraphItemViewModel chartVM)
        {
            LineSeries seriesChart = null;
            if (devVM.GetType() == typeof (TempDeviceViewModel))
            {
                if (((TempDeviceViewModel) devVM).TempType == TempDeviceType.GPUPowerNode)
                {
                    //Temp Charts can be graphed RTD or TC
                    seriesChart =
                        (LineSeries)
                            this.GraphView.PowerChart.Series.FirstOrDefault(p => (string) p.Tag == devVM.ID.ToString());
                    if (seriesChart == null)
                    {
                        AddSeries(ref seriesChart, devVM, chartVM, this.GraphView.PowerChart);
                        AddLegend(seriesChart, devVM,this.GraphView.PowerChart,ChartMode.POWER);
                    }
                }
                else if (((TempDeviceViewModel)devVM).TempType == TempDeviceType.Temperature)
                {
                    //Temp Charts can be graphed RTD or TC
                    seriesChart =
                        (LineSeries)
                            this.GraphView.TempChart.Series.FirstOrDefault(p => (string) p.Tag == devVM.ID.ToString());
                    if (seriesChart == null)
                    {
                        AddSeries(ref seriesChart, devVM, chartVM, this.GraphView.TempChart);
                        AddLegend(seriesChart, devVM, this.GraphView.TempChart, ChartMode.TEMP);
                    }
                }
            }
            else if (devVM.GetType() == typeof (RPMDeviceViewModel))
            {
                //RPM Charts can be of two types RPM or RPMPWM
                seriesChart =
                    (LineSeries) this.GraphView.RPMChart.Series.FirstOrDefault(p => (string) p.Tag == devVM.ID.ToString());
                if (seriesChart == null)
                {
                    AddSeries(ref seriesChart, devVM, chartVM, this.GraphView.RPMChart);
                    AddLegend(seriesChart, devVM, this.GraphView.RPMChart, ChartMode.RPM);
                }
            }
            else if (devVM.GetType() == typeof(RPMDeviceViewModelCalvelin))
            {
                //RPM Charts can be of two types RPM or RPMPWM
                seriesChart =
                    (LineSeries)this.GraphView.RPMChart.Series.FirstOrDefault(p => (string)p.Tag == devVM.ID.ToString());
                if (seriesChart == null)
                {
                    AddSeries(ref seriesChart, devVM, chartVM, this.GraphView.RPMChart);
                    AddLegend(seriesChart, devVM, this.GraphView.RPMChart, ChartMode.RPM);
                }
            }
            return seriesChart;
        }

        /// <summary>
        /// Uses the same type dispatch as AddChart. ItemsSource is cleared before the series leaves
        /// its chart, and then the matching legend entry is dropped. If no series is found, nothing
        /// changes.
        /// </summary>
        private void RemoveChart(DeviceViewModel devVM)
        {
            LineSeries series = null;
            if (devVM.GetType() == typeof (TempDeviceViewModel))
            {
                if (((TempDeviceViewModel) devVM).TempType == TempDeviceType.GPUPowerNode)
                {
                    //Temp Charts can be graphed RTD or TC
                    series = GetSeries(devVM.ID, this.GraphView.PowerChart,ChartMode.POWER);
                    if (series != null)
                    {
                        series.ItemsSource = null;
                        this.GraphView.PowerChart.Series.Remove(series);
                        RemoveLegend(devVM, ChartMode.POWER);
                    }
                }
                else if (((TempDeviceViewModel) devVM).TempType == TempDeviceType.Temperature)
                {
                    series = GetSeries(devVM.ID, this.GraphView.TempChart,ChartMode.TEMP);
                    if (series != null)
                    {
                        series.ItemsSource = null;
                        this.GraphView.TempChart.Series.Remove(series);
                        RemoveLegend(devVM, ChartMode.TEMP);
                    }
                }
            }
            else if (devVM.GetType() == typeof (RPMDeviceViewModel))
            {
                series = GetSeries(devVM.ID, this.GraphView.RPMChart,ChartMode.RPM);
                if (series != null)
                {
                    series.ItemsSource = null;
                    this.GraphView.RPMChart.Series.Remove(series);
                    RemoveLegend(devVM, ChartMode.RPM);
                }
            }
            else if (devVM.GetType() == typeof(RPMDeviceViewModelCalvelin))
            {
                series = GetSeries(devVM.ID, this.GraphView.RPMChart, ChartMode.RPM);
                if (series != null)
                {
                    series.ItemsSource = null;
                    this.GraphView.RPMChart.Series.Remove(series);
                    RemoveLegend(devVM, ChartMode.RPM);
                }
            }

        }


        /// <summary>
        /// Takes the series' position in the chart, or 0 if it is absent, and asks the chart
        /// palette for the entry at that position. That entry's Stroke becomes the legend colour,
        /// so the legend matches the drawn line. With no Palette, no legend entry is added.
        /// </summary>
        private void AddLegend(LineSeries seriesChart, DeviceViewModel devVM, RadCartesianChart chart, ChartMode mode)
        {
            int index=0;
            if(chart.Series.Contains(seriesChart))
            {
                index = chart.Series.IndexOf(seriesChart);
            }

            
            if (chart.Palette == null)
                return;
            PaletteEntry? entry = chart.Palette.GetEntry(seriesChart,index);
            
            if (mode == ChartMode.TEMP)
            {
                TempChartLegend.Add(new LegendInfo
                {
                    ColorBrush = entry.Value.Stroke,
                    Name = devVM.Name,
                    ID = devVM.ID
                });
            }
            else if (mode == ChartMode.RPM)
            {
                
                RPMChartLegend.Add(new LegendInfo
                {
                    ColorBrush = entry.Value.Stroke,
                    Name = devVM.Name,
                    ID = devVM.ID
                });
            }
            else if (mode == ChartMode.POWER)
            {

                PowerChartLegend.Add(new LegendInfo
                {
                    ColorBrush = entry.Value.Stroke,
                    Name = devVM.Name,
                    ID = devVM.ID
                });
            }

        }
        /// <summary>
        /// SingleOrDefault finds the entry by device ID. If none exists, Remove gets null and the
        /// collection is unchanged. More than one entry with the same ID makes SingleOrDefault
        /// throw.
        /// </summary>
        private void RemoveLegend(DeviceViewModel devVM, ChartMode mode)
        {
            if (mode == ChartMode.TEMP)
            {
                var item = TempChartLegend.SingleOrDefault(k => k.ID == devVM.ID);
                TempChartLegend.Remove(item);
            }
            else if (mode == ChartMode.RPM)
            {
                var item = RPMChartLegend.SingleOrDefault(k => k.ID == devVM.ID);
                RPMChartLegend.Remove(item);
            }
            else if (mode == ChartMode.POWER)
            {
                var item = PowerChartLegend.SingleOrDefault(k => k.ID == devVM.ID);
                PowerChartLegend.Remove(item);
            }

        }
        #endregion
    }

    #region Enum

    /// <summary>
    /// Selects which legend collection AddLegend and RemoveLegend use.
    /// </summary>
    public enum ChartMode
    {
        TEMP,
        RPM,
        POWER,
 
    }
    #endregion

    /// <summary>
    /// One legend row: the series' palette colour, the device name and the device ID that
    /// RemoveLegend matches on.
    /// </summary>
    public class LegendInfo
    {
        #region Variables

        private Brush _colorBrush;
        private string _name;
        private Guid _id;
        #endregion

        #region Properties
        public Brush ColorBrush
        {
            get { return _colorBrush; }
            set { _colorBrush = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Guid ID
        {
            get { return _id; }
            set { _id = value; }
        }
        #endregion
    }
}
