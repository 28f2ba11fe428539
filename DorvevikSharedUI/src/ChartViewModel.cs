/*
 * Feeds a live scrolling chart: it keeps a window of DataRange time-stamped points and, once
 * StartTimer runs, each one-second tick drops the oldest point and appends a new reading from the
 * power view model or the attached device. Each new point plots the average of its reading and the
 * previous raw reading. Efficiency charts use a fixed 40 to 100 axis; other types grow a Y-axis
 * maximum kept in static fields shared by every instance. The constructor also loads localized
 * label strings.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Windows.Threading;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

namespace Dorvevik.Shared.UI
{
  public class ChartViewModel : ViewModelBase
  {
    private RadObservableCollection<ValueInfo> data;
    private DeviceViewModel device;
    private PowerItemViewModel power;
    private Random random = new Random();
    private DispatcherTimer timer;
    private DateTime lastDate;
    public string strCalEfficiency { get; set; }
    public string strEfficiency { get; set; }
    public string strPowerP { get; set; }
    public string strPowerInMax { get; set; }
    public string strPowerOutMax { get; set; }
    public string strResetMax { get; set; }
    public string strPowerIn { get; set; }
    public string strPowerOut { get; set; }
    public string strEfficiencyTip { get; set; }
    public string strOCP { get; set; }

    public PowerChartType Type { get; set; }

    public ChartViewModel(MainPowerViewModel mainPowerViewModel, PowerChartType powerChartType)
    {
      // Labels come from the entry assembly's resources in the culture SelectedCulture.ReadReg
      // returns; three of them get a trailing separator and the OCP label gets a fixed suffix.
      ResourceManager localRes = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
      CultureInfo culture = SelectedCulture.ReadReg();
      strCalEfficiency = localRes.GetString("strCalEfficiency", culture);
      strEfficiency = localRes.GetString("strEfficiency", culture);
      strPowerP = localRes.GetString("strPower", culture);
      strPowerInMax = localRes.GetString("strPowerInMax", culture);
      strPowerOutMax = localRes.GetString("strPowerOutMax", culture);
      strResetMax = localRes.GetString("strResetMax", culture);
      strPowerIn = localRes.GetString("strPowerIn", culture) + " : ";
      strPowerOut = localRes.GetString("strPowerOut", culture) + " : ";
      strEfficiencyTip = localRes.GetString("strEfficiency", culture) + " : ";
      strOCP = localRes.GetString("strOCP", culture) + " OCP (Multi-Rail Mode)";

      Type = powerChartType;
      Power = mainPowerViewModel;
      timer = new DispatcherTimer();
      timer.Interval = TimeSpan.FromMilliseconds(1000);
      timer.Tick += new EventHandler(OnTimer);
      // Must be set before FillData, which sizes the window from it; an empty window would make
      // OnTimer's read of the last item throw.
      DataRange = 31;
      FillData();
    }

    /// <summary>
    /// The setter raises no notification; OnTimer raises Data itself after editing the collection
    /// in place.
    /// </summary>
    public RadObservableCollection<ValueInfo> Data
    {
      get { return data; }
      set
      {
        if (data != value)
        {
          data = value;
        }
      }
    }

    /// <summary>
    /// Static, so every ChartViewModel shares these axis bounds; the arrays are indexed by
    /// (int)Type, so that value must lie in 0 to 2.
    /// </summary>
    static int[] dataMaxValue = new int[3];
    static int[] dataMinValue = new int[3];
    static int absoluteMax = 0;
    static int runningMax = 0;

    /// <summary>
    /// Efficiency charts always report 40; other types report the lower of shared slots 0 and 1,
    /// whatever this chart's own Type is.
    /// </summary>
    public int DataMinValue
    {
      get
      {
        if (Type == PowerChartType.Efficiency)
          return 40;
        else
          return Math.Min(dataMinValue[0], dataMinValue[1]);
      }
      set
      {
        if (value > absoluteMax)
          absoluteMax = value;
        dataMinValue[(int)Type] = value;
      }
    }

    /// <summary>
    /// Same pattern as DataMinValue, with 100 for Efficiency; only this setter raises a change
    /// event.
    /// </summary>
    public int DataMaxValue
    {
      get
      {
        if (Type == PowerChartType.Efficiency)
          return 100;
        else
          return Math.Max(dataMaxValue[0], dataMaxValue[1]);
      }
      set
      {
        if (value > absoluteMax)
          absoluteMax = value;
        dataMaxValue[(int)Type] = value;
        OnPropertyChanged("DataMaxValue");
      }
    }

    /// <summary>
    /// While this is 0 or less, OnTimer never touches the axis maximum.
    /// </summary>
    public int DataStepValue { get; set; }

    public int DataRange { get; set; }

    public DeviceViewModel Device
    {
      get { return device; }
      set
      {
        if (device != value)
        {
          device = value;
          OnPropertyChanged("Device");
        }
      }
    }

    public PowerItemViewModel Power
    {
      get { return power; }
      set
      {
        if (power != value)
        {
          power = value;
          OnPropertyChanged("Power");
        }
      }
    }

    public void StartTimer()
    {
      timer.Start();
    }

    public void StopTimer()
    {
      timer.Stop();
    }

    /// <summary>
    /// Stamps the points one to DataRange seconds after now; with no previous reading, each Value
    /// equals its raw reading.
    /// </summary>
    void FillData()
    {
      RadObservableCollection<ValueInfo> info = new RadObservableCollection<ValueInfo>();
      lastDate = DateTime.Now;
      for (int c = 0; c < DataRange; c++)
      {
        lastDate = lastDate.AddMilliseconds(1000);
        info.Add(CreateBusinessObject());
      }
      Data = info;
    }

    protected virtual void OnTimer(object sender, EventArgs e)
    {
      lastDate = lastDate.AddMilliseconds(1000);

      // Suspending lets the remove and add below reach bindings as one update when resumed; the
      // newest raw reading is taken before the oldest point is removed.
      Data.SuspendNotifications();
      double lastValue = Data[Data.Count - 1].OriginalValue;
      Data.RemoveAt(0);
      Data.Add(CreateBusinessObject(lastValue));
      OnPropertyChanged("Data");
      Data.ResumeNotifications();

      if (Type == PowerChartType.Efficiency)
        return; //Dynamic Y-Axis Update is not required in case of Efficiency Chart

      //Dynamic Y-Axis Update
      double currMax = 0, currMin = 1e10;
      foreach (ValueInfo info in Data)
      {
        if (info.Value > currMax)
          currMax = info.Value;
        if (info.Value < currMin)
          currMin = info.Value;
      }
      if (DataStepValue > 0)
      {
        // Rounds the window's highest plotted value up to a whole step and caps it at the shared
        // absoluteMax: step 100, highest 234 and absoluteMax 250 give min(250, 300) = 250.
        int axisMax = Math.Min(absoluteMax, DataStepValue * (int)Math.Ceiling(currMax / DataStepValue));
        if (axisMax > runningMax)
          runningMax = axisMax; //Chart Max will never reduce once set
        DataMaxValue = runningMax; // Chart's Y-Axis Max value gets updated only if Y-Axis Step is greater than 0
      }
    }

    /// <summary>
    /// Power, when set, overrides any device reading. The default -1000 marks a first point; any
    /// other lastValue is averaged in, so previous 200 and new 300 give Value 250.
    /// </summary>
    protected virtual ValueInfo CreateBusinessObject(double lastValue = -1000)
    {
      ValueInfo info = new ValueInfo();

      if (Device != null)
      {
        switch (Device.Type)
        {
          case DeviceType.T0_Pump:
          case DeviceType.T0_Fan:
            // The cast must match the concrete view model for the device type or
            // InvalidCastException is thrown; unlisted device types leave the reading at 0.
            RPMDeviceViewModelCalvelin calvelinViewModel = (RPMDeviceViewModelCalvelin)Device;
            info.OriginalValue = calvelinViewModel.Value;
            break;

          case DeviceType.Fan:
          case DeviceType.Pump:
            RPMDeviceViewModel rpmViewModel = (RPMDeviceViewModel)Device;
            info.OriginalValue = rpmViewModel.Value;
            break;

          case DeviceType.Temp:
          case DeviceType.Power:
            TempDeviceViewModel tempViewModel = (TempDeviceViewModel)Device;
            info.OriginalValue = tempViewModel.Value;
            break;
        }
      }

      if (Power != null)
      {
        if (Type == PowerChartType.Efficiency)
        {
          // Power must be a MainPowerViewModel here; a Type other than these three keeps the
          // device reading, or 0.
          info.OriginalValue = ((MainPowerViewModel)Power).Efficiency;
        }
        else if (Type == PowerChartType.Power)
        {
          info.OriginalValue = ((MainPowerViewModel)Power).Power;
        }
        else if (Type == PowerChartType.PowerOut)
        {
          info.OriginalValue = ((MainPowerViewModel)Power).PowerOut;
        }
      }

      if (Power == null && Device == null)
      {
        info.OriginalValue = 0; //No Observe Data to display
      }

      if (lastValue != -1000)
        info.Value = (lastValue + info.OriginalValue) / 2d; //midPoint between two consecutive values.
      else
        info.Value = info.OriginalValue;
      info.Time = lastDate;
      return info;
    }

  }

  /// <summary>
  /// One chart point: Value is what is plotted, and OriginalValue is the raw reading used to
  /// average the next point.
  /// </summary>
  public class ValueInfo
  {
    public DateTime Time { get; set; }
    public double Value { get; set; }
    public double OriginalValue { get; set; }
  }
}
