/*
 * Models an RPM-reporting fan or pump: it holds the latest reading, the control mode, PWM and RPM
 * targets, the controller and five temperature/RPM pairs for a custom curve, serialized through
 * DataContract. Setters for the mode, targets, controller and custom pairs go through
 * UpdateValues, which writes the settings to the device under its lock, publishes an update event
 * when any changed, and then has UpdateCurve rebuild the seven-point CustomCurve from the current
 * mode. Temperatures are stored in Celsius and converted at the property boundary; a
 * TempConvertEvent re-notifies them and rebuilds the curve. OverrideMode and RestoreMode swap the
 * mode and targets around a single backup.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Telerik.Windows.Data;

namespace Dorvevik.Shared.UI
{
  [DataContract(Name = "RPMDevice", IsReference = true)]
  public class RPMDeviceViewModel : DeviceViewModel, IHandle<TempConvertEvent>
  {

    private double value;
    /// <summary>
    /// Lower end of the RPM range; only the MaxRPM setter changes it, for pumps, and no change
    /// event is raised for it.
    /// </summary>
    private double minRPM = 500;
    private double maxRPM = 0;
    private double targetRpm;
    private double targetPwm;
    private FanModeType mode;
    private bool modeExpanded;
    private Guid controller;
    private Model curve;
    private RPMDeviceType rpmType;
    private string units;
    private PumpDividerType rpmDivider;
    private double maxValue;
    private double stepValue;
    /// <summary>
    /// The private array is a data member in its own right, alongside the CustomTemp1 to
    /// CustomTemp5 properties that expose its slots; slots hold Celsius whatever the display unit.
    /// </summary>
    [DataMember]
    private double[] customTemp;
    private double[] customRPM;
    /// <summary>
    /// Set to true by every actual change of Mode, including those made by OverrideMode and
    /// RestoreMode; nothing in this class sets it back.
    /// </summary>
    public bool IsUserSelectedMode = false;
    private RadObservableCollection<CurveData> customCurve;
    // Implicit Override Mode - Only for Host based software
    private FanModeType backupMode;
    /// <summary>
    /// True from the first OverrideMode call until RestoreMode; the backup fields below only matter
    /// while it is set.
    /// </summary>
    private bool overrideMode = false;
    private double backupTargetPwm;
    private double backupTargetRpm;

    /// <summary>
    /// The defaults set here are repeated in OnDeserializingMethod, because deserialization does
    /// not run this constructor; keep the two in step.
    /// </summary>
    public RPMDeviceViewModel()
      : base()
    {
      rpmDivider = PumpDividerType.Two;
      maxValue = 4000;
      stepValue = 1000;
      customTemp = new double[5];
      customRPM = new double[5];
      UpdateCurve();
    }

    /// <summary>
    /// Re-declared with new so that it carries DataMember; it reads and writes base.Parent
    /// directly.
    /// </summary>
    [DataMember]
    public new Guid Parent
    {
      get { return base.Parent; }
      set { base.Parent = value; }
    }

    public double Value
    {
      get { return value; }
      set
      {
        // For pumps the raw reading is divided by the integer value of RPMDivider. Outside the PSU
        // and Robbins subtypes, every write sets the device error when the converted reading is 0
        // or less and clears it when positive, even if the value is unchanged.
        double rpmValue = value;
        if (RPMType == RPMDeviceType.Pump) rpmValue = value / (int)RPMDivider;
        if (SubType != SubDeviceType.PSU && SubType != SubDeviceType.Robbins)
        {
          if (rpmValue > 0)
            ClearError(ErrorSource.Device);
          else
            SetError(ErrorSource.Device);
        }
        if (this.value != rpmValue)
        {
          this.value = rpmValue;
          OnPropertyChanged("Value");
        }
      }
    }

    public double MinRPM
    {
      get { return minRPM; }
    }

    [DataMember]
    public double MaxRPM
    {
      get { return maxRPM; }
      set
      {
        double newMax;
        if (RPMType == RPMDeviceType.Pump)
        {
          // Pumps get a 100-wide range around the divided value: with a divider of integer value
          // 2, writing 3000 gives MaxRPM 1505 and MinRPM 1405. Only the maximum is capped at 4500.
          newMax = value / (int)RPMDivider + 5;
          minRPM = value / (int)RPMDivider - 95;
        }
        else
          newMax  = value;

        if (newMax > 4500)
          newMax = 4500;

        // The InfoControl text, formatted with no decimals, is refreshed only when the capped
        // maximum actually changes.
        if (maxRPM != newMax)
        {
          maxRPM = newMax;
          OnPropertyChanged("MaxRPM");
          if (InfoControl != null)
          {
            InfoControl.RpmMaximum = maxRPM.ToString("F0") + " rpm";
            OnPropertyChanged("RpmMaximum");
          }
        }
      }
    }

    [DataMember]
    public double TargetRpm
    {
      get { return targetRpm; }
      set
      {
        if (targetRpm != value)
        {
          targetRpm = value;
          // UpdateValues runs before the notification, so the device write and curve rebuild
          // finish before listeners hear of the new target.
          UpdateValues();
          OnPropertyChanged("TargetRpm");
        }
      }
    }

    [DataMember]
    public double TargetPwm
    {
      get { return targetPwm; }
      set
      {
        if (targetPwm != value)
        {
          targetPwm = value;
          UpdateValues();
          OnPropertyChanged("TargetPwm");
        }
      }
    }

    [DataMember]
    public FanModeType Mode
    {
      get { return mode; }
      set
      {
        // Writing the current mode again does nothing, so IsUserSelectedMode and ModeExpanded
        // change only on a real mode change; the curve switches to the new mode's table through
        // UpdateValues.
        if (mode != value)
        {
          IsUserSelectedMode = true;
          mode = value;
          UpdateValues();
          OnPropertyChanged("Mode");
          ModeExpanded = true; //Keep the Mode section Expanded by Default
        }
      }
    }

    [DataMember]
    public bool ModeExpanded
    {
      get { return modeExpanded; }
      // Raises a notification on every write, whether or not the value changed.
      set
      {
        modeExpanded = value;
        OnPropertyChanged("ModeExpanded");
      }
    }

    [DataMember]
    public Guid Controller
    {
      get { return controller; }
      set
      {
        if (controller != value)
        {
          // Guid.Empty clears the controller when the device leaves its group.
          {
            controller = value;
            OnPropertyChanged("Controller");
            UpdateValues();
          }
        }
      }
    }

    public Model Curve
    {
      get { return curve; }
      set
      {
        if (curve != value)
        {
          curve = value;
          OnPropertyChanged("Curve");
        }
      }
    }

    [DataMember]
    public RPMDeviceType RPMType
    {
      // RPMType is a view of the base Type: the getter re-reads Type on each access and the setter
      // writes through to it, so the backing field only serves the setter's comparison.
      get
      {
        rpmType = (RPMDeviceType)Type;
        return rpmType;
      }
      set
      {
        if (rpmType != value)
        {
          rpmType = value;
          Type = (DeviceType)value;
          OnPropertyChanged("RPMType");
        }
      }
    }

    [DataMember]
    public string Units
    {
      get { return units; }
      set
      {
        if (units != value)
        {
          units = value;
          OnPropertyChanged("Units");
        }
      }
    }

    [DataMember]
    public PumpDividerType RPMDivider
    {
      get { return rpmDivider; }
      set
      {
        rpmDivider = value;
        OnPropertyChanged("RPMDivider");
      }
    }

    [DataMember]
    public double MaxValue
    {
      get { return maxValue; }
      set
      {
        if (maxValue != value)
        {
          maxValue = value;
          OnPropertyChanged("MaxValue");
        }
      }
    }

    [DataMember]
    public double StepValue
    {
      get { return stepValue; }
      set
      {
        if (stepValue != value)
        {
          stepValue = value;
          OnPropertyChanged("StepValue");
        }
      }
    }

    /// <summary>
    /// The getter shows the stored Celsius value, or Fahrenheit when a CommonVM exists and
    /// ShowTempCelsius is false; CustomTemp2 to CustomTemp5 follow the same pattern on their own
    /// slots.
    /// </summary>
    [DataMember]
    public double CustomTemp1
    {
      get
      {
        if (CommonVM == null || CommonVM.ShowTempCelsius)
          return customTemp[0];
        else
          return SharedUIMain.TempCtoF(customTemp[0]);
      }

      set
      {
        // Negative input, in the displayed unit, is ignored.
        if (value < 0 || value == customTemp[0])
          return;

        // Input arrives in the displayed unit and is converted back to Celsius before storing when
        // Fahrenheit is shown.
        if (CommonVM == null)
          customTemp[0] = value;
        else if (CommonVM.ShowTempCelsius)
          customTemp[0] = value;
        else
          customTemp[0] = SharedUIMain.TempFtoC(value);

        OnPropertyChanged("CustomTemp1");
        UpdateValues();

        // Keeps the five points non-decreasing, comparing in the displayed unit: a later point is
        // pushed up and an earlier one pulled down through its own setter, which cascades further.
        // Temps 30, 40, 50, 60, 70 with CustomTemp1 set to 55 become 55, 55, 55, 60, 70.
        if (value > CustomTemp2)
          CustomTemp2 = value;
      }
    }

    [DataMember]
    public double CustomTemp2
    {
      get
      {
        if (CommonVM == null || CommonVM.ShowTempCelsius)
          return customTemp[1];
        else
          return SharedUIMain.TempCtoF(customTemp[1]);
      }

      set
      {
        if (value < 0 || value == customTemp[1])
          return;

        if (CommonVM == null)
          customTemp[1] = value;
        else if (CommonVM.ShowTempCelsius)
          customTemp[1] = value;
        else
          customTemp[1] = SharedUIMain.TempFtoC(value);

        OnPropertyChanged("CustomTemp2");
        UpdateValues();

        if (value > CustomTemp3)
          CustomTemp3 = value;

        if (value < CustomTemp1)
          CustomTemp1 = value;
      }
    }

    [DataMember]
    public double CustomTemp3
    {
      get
      {
        if (CommonVM == null || CommonVM.ShowTempCelsius)
          return customTemp[2];
        else
          return SharedUIMain.TempCtoF(customTemp[2]);
      }

      set
      {
        if (value < 0 || value == customTemp[2])
          return;

        if (CommonVM == null)
          customTemp[2] = value;
        else if (CommonVM.ShowTempCelsius)
          customTemp[2] = value;
        else
          customTemp[2] = SharedUIMain.TempFtoC(value);

        OnPropertyChanged("CustomTemp3");
        UpdateValues();

        if (value > CustomTemp4)
          CustomTemp4 = value;
        if (value < CustomTemp2)
          CustomTemp2 = value;
      }
    }

    [DataMember]
    public double CustomTemp4
    {
      get
      {
        if (CommonVM == null || CommonVM.ShowTempCelsius)
          return customTemp[3];
        else
          return SharedUIMain.TempCtoF(customTemp[3]);
      }

      set
      {
        if (value < 0 || value == customTemp[3])
          return;

        if (CommonVM == null)
          customTemp[3] = value;
        else if (CommonVM.ShowTempCelsius)
          customTemp[3] = value;
        else
          customTemp[3] = SharedUIMain.TempFtoC(value);

        OnPropertyChanged("CustomTemp4");
        UpdateValues();

        if (value > CustomTemp5)
          CustomTemp5 = value;
        if (value < CustomTemp3)
          CustomTemp3 = value;
      }
    }

    [DataMember]
    public double CustomTemp5
    {
      get
      {
        if (CommonVM == null || CommonVM.ShowTempCelsius)
          return customTemp[4];
        else
          return SharedUIMain.TempCtoF(customTemp[4]);
      }

      set
      {
        if (value < 0 || value == customTemp[4])
          return;

        if (CommonVM == null)
          customTemp[4] = value;
        else if (CommonVM.ShowTempCelsius)
          customTemp[4] = value;
        else
          customTemp[4] = SharedUIMain.TempFtoC(value);

        OnPropertyChanged("CustomTemp5");
        UpdateValues();

        // The last point has no upper neighbour, so it only pulls the previous one down.
        if (value < CustomTemp4)
          CustomTemp4 = value;
      }
    }

    /// <summary>
    /// The RPM points keep the same ordering cascade as the temperatures without unit conversion;
    /// UpdateValues runs once for each point the cascade touches.
    /// </summary>
    [DataMember]
    public double CustomRPM1
    {
      get { return customRPM[0]; }
      set
      {
        if (value < 0 || value == customRPM[0])
          return;
        customRPM[0] = value;
        OnPropertyChanged("CustomRPM1");
        UpdateValues();

        if (value > CustomRPM2)
          CustomRPM2 = value;
      }
    }

    [DataMember]
    public double CustomRPM2
    {
      get { return customRPM[1]; }
      set
      {
        if (value < 0 || value == customRPM[1])
          return;
        customRPM[1] = value;
        OnPropertyChanged("CustomRPM2");
        UpdateValues();

        if (value > CustomRPM3)
          CustomRPM3 = value;
        if (value < CustomRPM1)
          CustomRPM1 = value;
      }
    }

    [DataMember]
    public double CustomRPM3
    {
      get { return customRPM[2]; }
      set
      {
        if (value < 0 || value == customRPM[2])
          return;
        customRPM[2] = value;
        OnPropertyChanged("CustomRPM3");
        UpdateValues();

        if (value > CustomRPM4)
          CustomRPM4 = value;
        if (value < CustomRPM2)
          CustomRPM2 = value;
      }
    }

    [DataMember]
    public double CustomRPM4
    {
      get { return customRPM[3]; }
      set
      {
        if (value < 0 || value == customRPM[3])
          return;
        customRPM[3] = value;
        OnPropertyChanged("CustomRPM4");
        UpdateValues();

        if (value > CustomRPM5)
          CustomRPM5 = value;
        if (value < CustomRPM3)
          CustomRPM3 = value;
      }
    }

    [DataMember]
    public double CustomRPM5
    {
      get { return customRPM[4]; }
      set
      {
        if (value < 0 || value == customRPM[4])
          return;
        customRPM[4] = value;
        OnPropertyChanged("CustomRPM5");
        UpdateValues();

        if (value < CustomRPM4)
          CustomRPM4 = value;
      }
    }

    public double MaxTemp
    {
      get
      {
        if (CommonVM.ShowTempFahrenheit)
          return 194; //This is what the USB device wants (90C)
        else
          return 90; //This is what the USB device wants (194F)
      }
    }

    /// <summary>
    /// The getter creates an empty collection on first read, through the setter, so it raises a
    /// CustomCurve notification and never returns null.
    /// </summary>
    public RadObservableCollection<CurveData> CustomCurve
    {
      get
      {
        if (customCurve == null)
          CustomCurve = new RadObservableCollection<CurveData>();
        return customCurve;
      }
      set
      {
        customCurve = value;
        OnPropertyChanged("CustomCurve");
      }
    }

    /// <summary>
    /// Fills the curve with seven points from the current mode: one at temperature 0, the five mode
    /// pairs, and a last point at 90 C (or its Fahrenheit value) repeating the last RPM. In
    /// Celsius, Quiet gives (900,0), (900,28), (1000,31), (1100,34), (1200,37), (1300,40),
    /// (1300,90).
    /// </summary>
    public void UpdateCurve()
    {
      if (CustomCurve == null)
        return;

      RadObservableCollection<CurveData> tempCustomCurve = CustomCurve;
      double[] rpmValues = new double[5];
      double[] tempValues = new double[5];

      // Modes without a case leave both arrays at 0, so every point gets RPM 0 and only the end
      // point has a non-zero temperature.
      switch (Mode)
      {
        case FanModeType.Quiet:
          rpmValues[0] = 900; rpmValues[1] = 1000; rpmValues[2] = 1100; rpmValues[3] = 1200; rpmValues[4] = 1300;
          tempValues[0] = 28; tempValues[1] = 31; tempValues[2] = 34; tempValues[3] = 37; tempValues[4] = 40;
          // Preset temperatures are written in Celsius and converted when Fahrenheit is shown, so
          // the curve is always in the display unit.
          if (CommonVM != null && CommonVM.ShowTempFahrenheit)
          {
            tempValues[0] = SharedUIMain.TempCtoF(tempValues[0]);
            tempValues[1] = SharedUIMain.TempCtoF(tempValues[1]);
            tempValues[2] = SharedUIMain.TempCtoF(tempValues[2]);
            tempValues[3] = SharedUIMain.TempCtoF(tempValues[3]);
            tempValues[4] = SharedUIMain.TempCtoF(tempValues[4]);
          }
          break;
        case FanModeType.Balanced:
          rpmValues[0] = 1300; rpmValues[1] = 1500; rpmValues[2] = 1800; rpmValues[3] = 1900; rpmValues[4] = 2000;
          tempValues[0] = 25; tempValues[1] = 28; tempValues[2] = 31; tempValues[3] = 37; tempValues[4] = 40;
          if (CommonVM != null && CommonVM.ShowTempFahrenheit)
          {
            tempValues[0] = SharedUIMain.TempCtoF(tempValues[0]);
            tempValues[1] = SharedUIMain.TempCtoF(tempValues[1]);
            tempValues[2] = SharedUIMain.TempCtoF(tempValues[2]);
            tempValues[3] = SharedUIMain.TempCtoF(tempValues[3]);
            tempValues[4] = SharedUIMain.TempCtoF(tempValues[4]);
          }
          break;
        case FanModeType.Performance:
          rpmValues[0] = 1600; rpmValues[1] = 1700; rpmValues[2] = 2200; rpmValues[3] = 2400; rpmValues[4] = 2700;
          tempValues[0] = 25; tempValues[1] = 28; tempValues[2] = 31; tempValues[3] = 34; tempValues[4] = 40;
          if (CommonVM != null && CommonVM.ShowTempFahrenheit)
          {
            tempValues[0] = SharedUIMain.TempCtoF(tempValues[0]);
            tempValues[1] = SharedUIMain.TempCtoF(tempValues[1]);
            tempValues[2] = SharedUIMain.TempCtoF(tempValues[2]);
            tempValues[3] = SharedUIMain.TempCtoF(tempValues[3]);
            tempValues[4] = SharedUIMain.TempCtoF(tempValues[4]);
          }
          break;
        case FanModeType.Custom:  //RPM
          // Custom values come through the display-unit getters; traced through, the curve becomes
          // (R1,0), (R1,0), (R1,T1), (R2,T2), (R3,T3), (R4,T4), (R4,90), where Rn and Tn are
          // CustomRPMn and CustomTempn.
          rpmValues[0] = CustomRPM1;
          rpmValues[1] = CustomRPM1; //Repeating the first RPM value to get a flat surface at the start
          rpmValues[2] = CustomRPM2;
          rpmValues[3] = CustomRPM3;
          rpmValues[4] = CustomRPM4;
          tempValues[0] = 0;
          tempValues[1] = CustomTemp1;
          tempValues[2] = CustomTemp2;
          tempValues[3] = CustomTemp3;
          tempValues[4] = CustomTemp4;
          break;
      }

      CustomCurve = null; //To force a refresh of the control

      // An empty collection is filled; otherwise the first seven entries are updated in place, so
      // a non-empty collection must hold at least seven points or indexing throws.
      if (tempCustomCurve.Count <= 0)
      {
        //Adding a repeating RPM and an ambient temperature data point at the beginning
        tempCustomCurve.Add(new CurveData(rpmValues[0], 0));
        tempCustomCurve.Add(new CurveData(rpmValues[0], tempValues[0]));
        tempCustomCurve.Add(new CurveData(rpmValues[1], tempValues[1]));
        tempCustomCurve.Add(new CurveData(rpmValues[2], tempValues[2]));
        tempCustomCurve.Add(new CurveData(rpmValues[3], tempValues[3]));
        tempCustomCurve.Add(new CurveData(rpmValues[4], tempValues[4]));
        //Adding 90C data point at the end
        if (CommonVM != null)
        {
          if (CommonVM.ShowTempFahrenheit)
            tempCustomCurve.Add(new CurveData(rpmValues[4], SharedUIMain.TempCtoF(90)));
          else
            tempCustomCurve.Add(new CurveData(rpmValues[4], 90));
        }
        else
          tempCustomCurve.Add(new CurveData(rpmValues[4], 90));

      }
      else
      {
        tempCustomCurve[0].RPMValue = rpmValues[0];
        tempCustomCurve[1].RPMValue = rpmValues[0];
        tempCustomCurve[2].RPMValue = rpmValues[1];
        tempCustomCurve[3].RPMValue = rpmValues[2];
        tempCustomCurve[4].RPMValue = rpmValues[3];
        tempCustomCurve[5].RPMValue = rpmValues[4];
        tempCustomCurve[6].RPMValue = rpmValues[4];

        tempCustomCurve[0].TempValue = 0;
        tempCustomCurve[1].TempValue = tempValues[0];
        tempCustomCurve[2].TempValue = tempValues[1];
        tempCustomCurve[3].TempValue = tempValues[2];
        tempCustomCurve[4].TempValue = tempValues[3];
        tempCustomCurve[5].TempValue = tempValues[4];
        tempCustomCurve[6].TempValue = 90;
        if (CommonVM != null && CommonVM.ShowTempFahrenheit)
          tempCustomCurve[6].TempValue = SharedUIMain.TempCtoF(90);
      }

      // Assigning the same instance back after the null raises a second notification, so bindings
      // re-read the edited points.
      CustomCurve = tempCustomCurve;
    }

    /// <summary>
    /// Writes to the device only when Init is false and Device is set; Init stays true while the
    /// writes run, so a nested call made meanwhile skips the device step. The curve is rebuilt in
    /// every case.
    /// </summary>
    protected override void UpdateValues(params string[] parameters)
    {
      if (Init == false && Device != null)
      {
        bool unchanged = true;
        Init = true;
        // Waits for the device lock, so the writes do not race with its holder.
        System.Threading.Monitor.Enter(devLock);

        // Each SetValue result is ANDed in; &= does not short-circuit, so all six values are
        // written even after one reports a change, and any single false result publishes the
        // update event.
        unchanged &= SetValue("Mode", (int)Mode);
        unchanged &= SetValue("Controller", controller);
        unchanged &= SetValue("TargetPwm", targetPwm);
        unchanged &= SetValue("TargetRpm", targetRpm);
        unchanged &= SetValue("CurveRpm", customRPM);
        unchanged &= SetValue("CurveTemp", customTemp);

        if (unchanged == false)
          SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = device });

        Init = false;
        System.Threading.Monitor.Exit(devLock);
      }
      UpdateCurve();
    }

    /// <summary>
    /// ONLY FOR HOST BASED SOFTWARE. THIS WILL OVERRIDE THE CURRENT FAN MODE WITHOUT AFFECTING THE MODE INFO ON MCU OR PREVIOUSLY STORED INFO.
    /// </summary>
    /// <param name="mode">Target Fan Mode</param>
    /// <param name="rate">Pleae set FixedPWM || FixedRPM</param>
    public void OverrideMode(FanModeType mode, double rate = -1)
    {
      if (overrideMode == false)
      {
        backupMode = Mode;
        // Both targets are backed up, since a later override before RestoreMode may set the other.
        backupTargetPwm = TargetPwm;
        backupTargetRpm = TargetRpm;
        overrideMode = true;
      }

      // Mode is set before the target and each setter runs UpdateValues, so the device can receive
      // the new mode with the old target first.
      Mode = mode;
      if (mode == FanModeType.FixedPWM)
        TargetPwm = rate;
      else if (mode == FanModeType.FixedRPM)
        TargetRpm = rate;
    }

    /// <summary>
    /// ONLY FOR HOST BASED SOFTWARE. RESTORE THE BACKUP MODE INFO WHICH WAS SET BEFORE THE OVERRIDE.
    /// </summary>
    public void RestoreMode()
    {
      // Does nothing without a pending override; each of the three setters runs UpdateValues, and
      // the Mode write sets IsUserSelectedMode.
      if (overrideMode)
      {
        overrideMode = false;
        // Both targets are put back, whichever of them the overrides changed. Mode is switched
        // back afterwards.
        TargetPwm = backupTargetPwm;
        TargetRpm = backupTargetRpm;
        Mode = backupMode;
      }
    }

    /// <summary>
    /// Feeds each stored Celsius slot through TempCtoF into the display setters. With Fahrenheit
    /// shown the setter converts back, so slots keep about their value; with Celsius shown or no
    /// CommonVM the Fahrenheit number is stored, so 30 becomes 86. Each line reads its slot after
    /// earlier ordering cascades may already have raised it.
    /// </summary>
    public void FixCustomCurveInformation()
    {
      CustomTemp1 = SharedUIMain.TempCtoF(customTemp[0]);
      CustomTemp2 = SharedUIMain.TempCtoF(customTemp[1]);
      CustomTemp3 = SharedUIMain.TempCtoF(customTemp[2]);
      CustomTemp4 = SharedUIMain.TempCtoF(customTemp[3]);
      CustomTemp5 = SharedUIMain.TempCtoF(customTemp[4]);
      UpdateCurve();
    }

    /// <summary>
    /// DataContractSerializer does not run constructors or field initializers, so the constructor's
    /// defaults are restored here before members are read.
    /// </summary>
    [OnDeserializing]
    internal void OnDeserializingMethod(StreamingContext context)
    {
      rpmDivider = PumpDividerType.Two;
      maxValue = 4000;
      stepValue = 1000;
      customTemp = new double[5];
      customRPM = new double[5];
    }

    [OnDeserialized]
    internal void OnDeserializedMethod(StreamingContext context)
    {
      // Runs after all members are set, so the curve reflects the deserialized mode and custom
      // points.
      UpdateCurve();
    }
    #region IHandlers Implementations

    /// <summary>
    /// The stored slots stay in Celsius; these notifications make bindings re-read the getters in
    /// the new unit, and UpdateCurve rebuilds the preset temperatures for it.
    /// </summary>
    public void Handle(TempConvertEvent message)
    {
      //Update Custom Temp Values
      OnPropertyChanged("CustomTemp1");
      OnPropertyChanged("CustomTemp2");
      OnPropertyChanged("CustomTemp3");
      OnPropertyChanged("CustomTemp4");
      OnPropertyChanged("CustomTemp5");
      OnPropertyChanged("MaxTempCurve");
      OnPropertyChanged("MaxTemp");
      OnPropertyChanged("TempUnit");
      UpdateCurve();
    }
    #endregion

  }
}
