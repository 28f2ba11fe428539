/*
 * Presents one fan or pump device as a bindable, serializable view model: mode, target speed and
 * PWM, maximum RPM, a timer and a six-point custom temperature-to-speed curve. Most setters store
 * the value, raise PropertyChanged and call UpdateValues. When a Device is present and Init is not
 * set, UpdateValues holds devLock, copies the settings into whichever keys of Device.Parameter
 * apply and publishes an UpdateDataBEEvent if the device no longer equals a snapshot; it then
 * always rebuilds the chart points through UpdateCurve. Temperatures are stored in Celsius and
 * read and written in the unit CommonVM selects, in separate fields chosen by LongName, and a
 * TempConvertEvent re-raises their notifications and redraws the curve. OverrideMode and
 * RestoreMode swap the mode, and optionally the PWM target, out and back in.
 */
using System;
using System.Linq;
using Telerik.Windows.Data;
using System.Runtime.Serialization;
using System.Windows;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// IsReference=true makes DataContractSerializer keep object identity, so an instance
    /// referenced twice in a saved graph loads as one object. The serializer creates instances
    /// without running constructors. After loading, the field initializers below have not been
    /// applied and the constructor's UpdateCurve has not run; values come from the saved members
    /// instead. Each DataMember property setter that runs during loading has its usual side
    /// effects, UpdateValues included.
    /// </summary>
    [DataContract(Name = "RPMDeviceCalvelin", IsReference = true)]
    public class RPMDeviceViewModelCalvelin : DeviceViewModel, IHandle<TempConvertEvent>
    {
        /// <summary>
        /// Builds the first chart points. Because maxRPM starts at 0, every RPM point of this first
        /// curve is 0 whatever Mode holds. Real speeds appear on the next UpdateValues or
        /// TempConvertEvent, not through the MaxRPM setter itself.
        /// </summary>
        public RPMDeviceViewModelCalvelin()
        {
            UpdateCurve();
        }

        /// <summary>
        /// Writing the timer also sets the shared static FinalTime, so the last device written
        /// wins. UpdateValues does not use the Statistics key it is given; it writes all settings.
        /// </summary>
        [DataMember]
        public int TimerValue
        {
            get
            {
                return intTimer;
            }
            // Unlike most setters here, this one has no change check. Every write, even of the
            // same number, raises the notification and runs UpdateValues, which copies the timer
            // into "Statistics" only if the device already has that key.
            set
            {
                intTimer = value;
                FinalTime = intTimer;
                UpdateValues("Statistics");
                OnPropertyChanged("TimerValue");
            }
        }
        [DataMember]
        public Visibility IsVisibleSpeed
        {
            get
            {
                return isVisibleSpeed;
            }
            // Raises no notification itself; the RPMTypeCalvelin getter, which is what assigns it
            // in this class, raises "IsVisibleSpeed" right afterwards.
            set
            {
                isVisibleSpeed = value;
            }
        }
        /// <summary>
        /// Hides the base Parent with new so the member can carry DataMember here; get and set go
        /// straight to base.Parent, so both names share one value. Calls made through a
        /// DeviceViewModel reference bind to the base member, not this one.
        /// </summary>
        [DataMember]
        public new Guid Parent
        {
            get
            {
                return base.Parent;
            }
            set
            {
                base.Parent = value;
            }
        }

        public double Value
        {
            get
            {
                return value;
            }
            set
            {
                // Error flagging runs on every write, before the change check. For any SubType
                // other than PSU and Robbins, a positive reading clears the Device error source
                // and zero or a negative value sets it. A fan reporting 0 rpm is therefore flagged
                // while a PSU reporting 0 is not. PropertyChanged is raised only when the number
                // actually changes.
                if (SubType != SubDeviceType.PSU && SubType != SubDeviceType.Robbins)
                {
                    if (value > 0)
                        ClearError(ErrorSource.Device);
                    else
                        SetError(ErrorSource.Device);
                }

                if (this.value != value)
                {
                    this.value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// Read-only and fixed at minRPM's 500; nothing in this class changes it and it is not a
        /// DataMember.
        /// </summary>
        public double MinRPM
        {
            get
            {
                return minRPM;
            }
        }

        double minRPM = 500;
        /// <summary>
        /// Written by UpdateValues on each device update: false for the ChillControl VI, Calvelin
        /// VI T0 and H80iGT long names it tests, true for all others. Raises no notification.
        /// </summary>
        public bool IsEnable { get; set; }

        /// <summary>
        /// Static, so one flag is shared by every instance. Setting it does not call UpdateValues,
        /// so each device's "isPWMFanControl" parameter takes the new value only on that device's
        /// next update.
        /// </summary>
        public static bool IsPWMFanControl
        {
            get
            {
                return RPMDeviceViewModelCalvelin.isPWMFanControl;
            }
            set
            {
                RPMDeviceViewModelCalvelin.isPWMFanControl = value;
            }
        }

        [DataMember]
        public double MaxRPM
        {
            get
            {
                return maxRPM;
            }
            set
            {
                // Values above 4500 are clamped before the change check, so writing 5000 when 4500
                // is stored raises nothing; negative values pass unchanged. The setter does not
                // call UpdateValues or UpdateCurve, so the chart keeps RPM points computed from
                // the old maximum until the next update. UpdateValues later writes (int)MaxRPM,
                // truncating 1234.7 to 1234.
                double newMax = value;

                if (newMax > 4500)
                    newMax = 4500;

                if (maxRPM != newMax)
                {
                    maxRPM = newMax;
                    OnPropertyChanged("MaxRPM");
                    if (InfoControl != null)
                    {
                        // F0 rounds to a whole number in the current culture, so 1234.6 shows as
                        // "1235 rpm". The text is refreshed only if InfoControl is already set
                        // when the maximum changes.
                        InfoControl.RpmMaximum = maxRPM.ToString("F0") + " rpm";
                        OnPropertyChanged("RpmMaximum");
                    }       
                }
            }
        }

        [DataMember]
        public double TargetRpm
        {
            get
            {
                return targetRpm;
            }
            set
            {
                // Equal values are ignored. UpdateValues runs before the notification, so
                // "TargetRpm" listeners find the device parameters written and the curve rebuilt.
                if (targetRpm != value)
                {
                    targetRpm = value;

                    UpdateValues();

                    OnPropertyChanged("TargetRpm");
                }
            }
        }

        [DataMember]
        public double TargetPwm
        {
            get
            {
                return targetPwm;
            }
            set
            {
                // Same order as TargetRpm: the new value reaches the "TargetPwm" key, when it
                // exists, before listeners are told.
                if (targetPwm != value)
                {
                    targetPwm = value;
                    UpdateValues();

                    OnPropertyChanged("TargetPwm");
                }
            }
        }
        [DataMember]
        public FanModeTypeCalvelin Mode
        {
            get
            {
                return mode;
            }
            set
            {
                // Any change marks IsUserSelectedMode, including changes made by OverrideMode,
                // RestoreMode and loading, and nothing here clears it. UpdateValues then writes
                // (int)Mode to "Mode" and rebuilds the curve for the new mode; only after that is
                // the mode section expanded.
                if (mode != value)
                {
                    IsUserSelectedMode = true;
                    mode = value;
                    UpdateValues();

                    OnPropertyChanged("Mode");
                    ModeExpanded = true;
                }
            }
        }
        [DataMember]
        public PumpModeType ModePump
        {
            get
            {
                return modePump;
            }
            set
            {
                if (modePump != value)
                {
                    modePump = value;
                    UpdateValues();
                    OnPropertyChanged("ModePump");
                }
                // Unlike Mode, ModeExpanded is set on every write, even when the pump mode is
                // unchanged. The pump mode does not affect the curve; UpdateValues only copies
                // (int)ModePump to "ModePump".
                ModeExpanded = true;
            }
        }

        [DataMember]
        public bool ModeExpanded
        {
            get
            {
                return modeExpanded;
            }
            // No change check: each write raises "ModeExpanded", so Mode and ModePump re-raise it
            // on every change.
            set
            {
                modeExpanded = value;
                OnPropertyChanged("ModeExpanded");
            }
        }
        /// <summary>
        /// Guid.Empty clears the controller when the device leaves its group.
        /// </summary>
        [DataMember]
        public Guid Controller
        {
            get
            {
                return controller;
            }
            set
            {
                // The notification is raised before UpdateValues here, the reverse of TargetRpm.
                // When the device has a "Controller" key, UpdateValues writes the new Guid
                // together with TargetRpm and the CurveRpm and CurveTemp arrays.
                if (controller != value)
                {
                    controller = value;
                    OnPropertyChanged("Controller");
                    UpdateValues();
                }
            }
        }

        /// <summary>
        /// Not a DataMember, so it is not saved. The change check uses Model's != operator, which
        /// compares references unless Model defines its own.
        /// </summary>
        public Model Curve
        {
            get
            {
                return curve;
            }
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
        public RPMDeviceTypeCalvelin RPMTypeCalvelin
        {
            // Reading has side effects. The cached field is refreshed from the base Type on every
            // read, strDeviceSpeed and IsVisibleSpeed are set, and three notifications are raised.
            // Fan gets Hidden; every other type, not only Pump, gets Visible. Bindings,
            // UpdateValues and serialization all read this getter, and each read repeats these
            // events.
            get
            {
                rpmTypeCalvelin = (RPMDeviceTypeCalvelin)Type;

                if (rpmTypeCalvelin == RPMDeviceTypeCalvelin.Fan)
                {
                    strDeviceSpeed = strFanSpeed;
                    IsVisibleSpeed = Visibility.Hidden;
                    OnPropertyChanged("strDeviceSpeed");
                    OnPropertyChanged("IsVisibleSpeed");
                    OnPropertyChanged("IsPwmVisible");
                }
                else
                {
                    strDeviceSpeed = strPumpSpeed;
                    IsVisibleSpeed = Visibility.Visible;
                    OnPropertyChanged("strDeviceSpeed");
                    OnPropertyChanged("IsVisibleSpeed");
                    OnPropertyChanged("IsPwmVisible");
                }
                return rpmTypeCalvelin;
            }
            set
            {
                // The change check compares with the cached field, which can lag behind Type until
                // the getter runs. The cast to DeviceType carries the numeric value across, so
                // members of the two enums are matched by number, not by name.
                if (rpmTypeCalvelin != value)
                {
                    rpmTypeCalvelin = value;
                    Type = (DeviceType)value;
                    OnPropertyChanged("RPMTypeCalvelin");

                }
            }
        }



        [DataMember]
        public string Units
        {
            get
            {
                return units;
            }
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
            get
            {
                return rpmDivider;
            }
            // No change check and no UpdateValues call: the divider is stored, saved and notified,
            // but UpdateValues writes no parameter for it.
            set
            {
                rpmDivider = value;
                OnPropertyChanged("RPMDivider");
            }
        }

        /// <summary>
        /// MaxValue and StepValue default to 4000 and 1000; UpdateValues sends neither to the
        /// device and UpdateCurve does not read them.
        /// </summary>
        [DataMember]
        public double MaxValue
        {
            get
            {
                return maxValue;
            }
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
            get
            {
                return stepValue;
            }
            set
            {
                if (stepValue != value)
                {
                    stepValue = value;
                    OnPropertyChanged("StepValue");
                }
            }
        }

        [DataMember]
        public string isVisible
        {
            // The result comes from LongName alone, through exact, case-sensitive matches against
            // six names: "Visible" for those and "Hidden" for any other, a null LongName included.
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump") ||
                    (LongName == "Calvelin VI USB Device Fan T0_Fan") || (LongName == "Calvelin VI USB Device Fan T0_Pump") ||
                     (LongName == "H80iGT Cooler Pump") || (LongName == "H80iGT Cooler Fan"))
                    return "Visible";
                else
                    return "Hidden";
            }
           set
            {
                _isVisible = value;
            }
        }
        /// <summary>
        /// The value is stored in Celsius and shown in the current unit. The two ChillControl VI
        /// names keep it in a separate field, _customTemp1.
        /// </summary>
        [DataMember]
        public double CustomTemp1
        {
            // Both storage paths return the stored Celsius value unless CommonVM exists and
            // ShowTempCelsius is false; in that case TempCtoF converts it. With CommonVM null, the
            // raw Celsius value comes back.
            get
            {

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempCtoF(_customTemp1) : _customTemp1;
                }
                else
                {
                    if (CommonVM != null)
                    {
                        if (CommonVM.ShowTempCelsius)
                            return customTemp1;
                        else
                            return SharedUIMain.TempCtoF(customTemp1);
                    }
                    else
                        return customTemp1;
                }
            }
            set
            {
                // The test runs on the value as given, in the display unit. In Fahrenheit, an
                // input of -4 is dropped silently with no notification, while 20 °F is accepted
                // and stored as a negative Celsius value.
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customTemp1 = CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempFtoC(value) : value;
                }
                else
                {
                    // Outside the two ChillControl VI names, the value is taken as Celsius only
                    // when CommonVM exists and ShowTempCelsius is true; in every other case,
                    // CommonVM null included, it goes through TempFtoC first.
                    if (CommonVM != null && CommonVM.ShowTempCelsius)
                        customTemp1 = value;
                    else
                        customTemp1 = SharedUIMain.TempFtoC(value);
                }

                OnPropertyChanged("CustomTemp1");

                UpdateValues();

                // Keeps the six points non-decreasing by pushing the next point up to this value.
                // Each pushed setter runs its own UpdateValues and checks its own neighbours, so
                // one edit can cascade. With 25, 27, 29, 31, 33, 35 shown in Celsius, setting
                // CustomTemp1 to 30 sets CustomTemp2 to 30, which sets CustomTemp3 to 30; 30 is
                // not above 31, so the chain stops at 30, 30, 30, 31, 33, 35. Both sides of each
                // test are getter values in the display unit.
                if (value > CustomTemp2)
                    CustomTemp2 = value;
            }
        }

        [DataMember]
        public double CustomTemp2
        {
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempCtoF(_customTemp2) : _customTemp2;
                }
                else
                {
                    if (CommonVM != null)
                    {
                        if (CommonVM.ShowTempCelsius)
                            return customTemp2;
                        else
                            return SharedUIMain.TempCtoF(customTemp2);
                    }
                    else
                        return customTemp2;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customTemp2 = CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempFtoC(value) : value;
                }
                else
                {
                    if (CommonVM != null && CommonVM.ShowTempCelsius)
                        customTemp2 = value;
                    else
                        customTemp2 = SharedUIMain.TempFtoC(value);
                }

                OnPropertyChanged("CustomTemp2");

                UpdateValues();
                // Pushes in both directions, a later point up and an earlier point down. Setting
                // CustomTemp2 to 20 with CustomTemp1 at 25 sets CustomTemp1 to 20. The CustomTemp1
                // setter then finds 20 not above CustomTemp2 and stops, so neighbours cannot
                // bounce back and forth.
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
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempCtoF(_customTemp3) : _customTemp3;
                }
                else
                {
                    if (CommonVM != null)
                    {
                        if (CommonVM.ShowTempCelsius)
                            return customTemp3;
                        else
                            return SharedUIMain.TempCtoF(customTemp3);
                    }
                    else
                        return customTemp3;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customTemp3 = CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempFtoC(value) : value;
                }
                else
                {
                    if (CommonVM != null && CommonVM.ShowTempCelsius)
                        customTemp3 = value;
                    else
                        customTemp3 = SharedUIMain.TempFtoC(value);
                }
                OnPropertyChanged("CustomTemp3");

                UpdateValues();
                // Middle points follow the same rule: the next point is raised before the previous
                // one is lowered, each through its own setter and its own UpdateValues.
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
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempCtoF(_customTemp4) : _customTemp4;
                }
                else
                {
                    if (CommonVM != null)
                    {
                        if (CommonVM.ShowTempCelsius)
                            return customTemp4;
                        else
                            return SharedUIMain.TempCtoF(customTemp4);
                    }
                    else
                        return customTemp4;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customTemp4 = CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempFtoC(value) : value;
                }
                else
                {
                    if (CommonVM != null && CommonVM.ShowTempCelsius)
                        customTemp4 = value;
                    else
                        customTemp4 = SharedUIMain.TempFtoC(value);
                }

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
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempCtoF(_customTemp5) : _customTemp5;
                }
                else
                {
                    if (CommonVM != null)
                    {
                        if (CommonVM.ShowTempCelsius)
                            return customTemp5;
                        else
                            return SharedUIMain.TempCtoF(customTemp5);
                    }
                    else
                        return customTemp5;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customTemp5 = CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempFtoC(value) : value;
                }
                else
                {
                    if (CommonVM != null && CommonVM.ShowTempCelsius)
                        customTemp5 = value;
                    else
                        customTemp5 = SharedUIMain.TempFtoC(value);
                }

                OnPropertyChanged("CustomTemp5");

                // UpdateValues does not use the CurveTemp key it is given; like the earlier points,
                // this writes all settings.
                UpdateValues("CurveTemp");
                if (value > CustomTemp6)
                    CustomTemp6 = value;

                if (value < CustomTemp4)
                    CustomTemp4 = value;
            }
        }

        [DataMember]
        public double CustomTemp6
        {
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempCtoF(_customTemp6) : _customTemp6;
                }
                else
                {
                    if (CommonVM != null)
                    {
                        if (CommonVM.ShowTempCelsius)
                            return customTemp6;
                        else
                            return SharedUIMain.TempCtoF(customTemp6);
                    }
                    else
                        return customTemp6;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customTemp6 = CommonVM != null && !CommonVM.ShowTempCelsius ? SharedUIMain.TempFtoC(value) : value;
                }
                else
                {
                    if (CommonVM != null && CommonVM.ShowTempCelsius)
                        customTemp6 = value;
                    else
                        customTemp6 = SharedUIMain.TempFtoC(value);
                }

                OnPropertyChanged("CustomTemp6");

                UpdateValues("CurveTemp");
                // The last point has no later neighbour, so it can only lower CustomTemp5; raising
                // CustomTemp6 leaves the other points untouched.
                if (value < CustomTemp5)
                    CustomTemp5 = value;
            }
        }
        [DataMember]
        public double CustomRPM1
        {
            // The RPM points are percentages of MaxRPM, not speeds. UpdateCurve multiplies them by
            // MaxRPM × 0.01, so 35 with a maximum of 2000 plots as 700 rpm. The two ChillControl
            // VI names read from the separate _customRPM fields.
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return _customRPM1;
                }
                else
                {
                    return customRPM1;
                }
            }
            set
            {
                // Negative values are dropped silently, and nothing caps values above 100. Unlike
                // the temperatures, the RPM points are not kept in order, so an earlier point may
                // exceed a later one.
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customRPM1 = value;
                }
                else
                {
                    customRPM1 = value;
                }

                OnPropertyChanged("CustomRPM1");

                // UpdateValues sends these percentages unconverted to the SpeedSP keys and,
                // through the first five points, to "CurveRpm", when those keys apply.
                UpdateValues();
            }
        }

        [DataMember]
        public double CustomRPM2
        {
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return _customRPM2;
                }
                else
                {
                    return customRPM2;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customRPM2 = value;
                }
                else
                {
                    customRPM2 = value;
                }

                OnPropertyChanged("CustomRPM2");

                UpdateValues();
            }
        }

        [DataMember]
        public double CustomRPM3
        {
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return _customRPM3;
                }
                else
                {
                    return customRPM3;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customRPM3 = value;
                }
                else
                {
                    customRPM3 = value;
                }
                OnPropertyChanged("CustomRPM3");

                UpdateValues();
            }
        }

        [DataMember]
        public double CustomRPM4
        {
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    return _customRPM4;
                }
                else
                {
                    return customRPM4;
                }
            }
            set
            {
                if (value < 0)
                    return;

                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump"))
                {
                    _customRPM4 = value;
                }
                else
                {
                    customRPM4 = value;
                }

                OnPropertyChanged("CustomRPM4");

                UpdateValues();
            }
        }
        /// <summary>
        /// The getter and setter test the same name list, as CustomRPM6 does, so a value is read
        /// back from the field it was written to.
        /// </summary>
        [DataMember]
        public double CustomRPM5
        {
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump") ||
                    (LongName == "Calvelin VI USB Device Fan") || (LongName == "Calvelin VI USB Device Pump") || 
                    (LongName == "H80iGT Cooler Pump"))
                {
                    return _customRPM5;
                }
                else
                {
                    return customRPM5;
                }
            }
            set
            {
                if (value < 0)
                    return;
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump") ||
                    (LongName == "Calvelin VI USB Device Fan") || (LongName == "Calvelin VI USB Device Pump")
                    || (LongName == "H80iGT Cooler Pump"))
                {
                    _customRPM5 = value;
                }
                else
                {
                    customRPM5 = value;
                }

                OnPropertyChanged("CustomRPM5");

                UpdateValues("CurveRpm");
            }
        }

        [DataMember]
        public double CustomRPM6
        {
            get
            {
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump") ||
                    (LongName == "Calvelin VI USB Device Fan") || (LongName == "Calvelin VI USB Device Pump")
                    || (LongName == "H80iGT Cooler Pump"))
                {
                    return _customRPM6;
                }
                else
                {
                    return customRPM6;
                }
            }
            set
            {
                if (value < 0)
                    return;
                if ((LongName == "ChillControl VI Fan") || (LongName == "ChillControl VI Pump") ||
                    (LongName == "Calvelin VI USB Device Fan") || (LongName == "Calvelin VI USB Device Pump")
                    || (LongName == "H80iGT Cooler Pump"))
                {
                    _customRPM6 = value;
                }
                else
                {
                    customRPM6 = value;
                }

                OnPropertyChanged("CustomRPM6");

                UpdateValues("CurveRpm");
            }
        }

        public double MaxTemp
        {
            get
            {
                // The same 100 °C limit in the display unit: 212 when ShowTempFahrenheit is set,
                // otherwise 100. Not saved; the TempConvertEvent handler re-raises it.
                if (CommonVM.ShowTempFahrenheit)
                    return 212;

                return 100;
            }
        }

        public RadObservableCollection<CurveData> CustomCurve
        {
            get
            {
                // Lazily creates an empty collection through the property setter, so the first
                // read raises a "CustomCurve" notification and the getter never returns null.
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
        /// Public field, set true by the Mode setter on every change and never reset in this class.
        /// Being a field, it raises no notification and is not a DataMember.
        /// </summary>
        public bool IsUserSelectedMode;

        /// <summary>
        /// Rebuilds eight chart points as (rpm, temperature) pairs. A first point at temperature 0
        /// with the lowest speed comes first, then the six setpoints, then a last point at 90 °C
        /// with the highest speed, so the line is flat outside the setpoints. Preset modes use
        /// fixed percentages of MaxRPM and fixed Celsius temperatures; Custom uses the user's
        /// points. A mode with no case here, such as FixedPWM, leaves both arrays at zero, so every
        /// setpoint becomes (0, 0).
        /// </summary>
        public void UpdateCurve()
        {
            if (CustomCurve == null)
                return;

            var tempCurve = CustomCurve;

            double[] rpmValues = new double[6];
            double[] tempValues = new double[6];

            switch (Mode)
            {
                case FanModeTypeCalvelin.Quiet:
                    // With MaxRPM 2000, Quiet gives 500, 500, 600, 800, 1000 and 1200 rpm (25 ×
                    // 2000 × 0.01 = 500) at 20, 25, 29, 33, 37 and 40 °C. The temperatures are
                    // converted only when CommonVM exists and ShowTempFahrenheit is set.
                    rpmValues[0] = 25 * MaxRPM * 0.01;
                    rpmValues[1] = 25 * MaxRPM * 0.01;
                    rpmValues[2] = 30 * MaxRPM * 0.01;
                    rpmValues[3] = 40 * MaxRPM * 0.01;
                    rpmValues[4] = 50 * MaxRPM * 0.01;
                    rpmValues[5] = 60 * MaxRPM * 0.01;

                    tempValues[0] = 20;
                    tempValues[1] = 25;
                    tempValues[2] = 29;
                    tempValues[3] = 33;
                    tempValues[4] = 37;
                    tempValues[5] = 40;

                    if (CommonVM != null && CommonVM.ShowTempFahrenheit)
                    {
                        tempValues[0] = SharedUIMain.TempCtoF(tempValues[0]);
                        tempValues[1] = SharedUIMain.TempCtoF(tempValues[1]);
                        tempValues[2] = SharedUIMain.TempCtoF(tempValues[2]);
                        tempValues[3] = SharedUIMain.TempCtoF(tempValues[3]);
                        tempValues[4] = SharedUIMain.TempCtoF(tempValues[4]);
                        tempValues[5] = SharedUIMain.TempCtoF(tempValues[5]);
                    }
                    break;

                case FanModeTypeCalvelin.Balanced:
                    // Balanced steps from 30 to 80 percent in tens; with MaxRPM 2000 that is 600
                    // through 1600 rpm over the same six temperatures as Quiet.
                    rpmValues[0] = 30 * MaxRPM * 0.01;
                    rpmValues[1] = 40 * MaxRPM * 0.01;
                    rpmValues[2] = 50 * MaxRPM * 0.01;
                    rpmValues[3] = 60 * MaxRPM * 0.01;
                    rpmValues[4] = 70 * MaxRPM * 0.01;
                    rpmValues[5] = 80 * MaxRPM * 0.01;

                    tempValues[0] = 20;
                    tempValues[1] = 25;
                    tempValues[2] = 29;
                    tempValues[3] = 33;
                    tempValues[4] = 37;
                    tempValues[5] = 40;

                    if (CommonVM != null && CommonVM.ShowTempFahrenheit)
                    {
                        tempValues[0] = SharedUIMain.TempCtoF(tempValues[0]);
                        tempValues[1] = SharedUIMain.TempCtoF(tempValues[1]);
                        tempValues[2] = SharedUIMain.TempCtoF(tempValues[2]);
                        tempValues[3] = SharedUIMain.TempCtoF(tempValues[3]);
                        tempValues[4] = SharedUIMain.TempCtoF(tempValues[4]);
                        tempValues[5] = SharedUIMain.TempCtoF(tempValues[5]);
                    }
                    break;

                case FanModeTypeCalvelin.Performance:
                    // Performance runs 40 to 80 percent and then jumps to the full MaxRPM for the
                    // last point.
                    rpmValues[0] = 40 * MaxRPM * 0.01;
                    rpmValues[1] = 50 * MaxRPM * 0.01;
                    rpmValues[2] = 60 * MaxRPM * 0.01;
                    rpmValues[3] = 70 * MaxRPM * 0.01;
                    rpmValues[4] = 80 * MaxRPM * 0.01;
                    rpmValues[5] = 100 * MaxRPM * 0.01;

                    tempValues[0] = 20;
                    tempValues[1] = 25;
                    tempValues[2] = 29;
                    tempValues[3] = 33;
                    tempValues[4] = 37;
                    tempValues[5] = 40;

                    if (CommonVM != null && CommonVM.ShowTempFahrenheit)
                    {
                        tempValues[0] = SharedUIMain.TempCtoF(tempValues[0]);
                        tempValues[1] = SharedUIMain.TempCtoF(tempValues[1]);
                        tempValues[2] = SharedUIMain.TempCtoF(tempValues[2]);
                        tempValues[3] = SharedUIMain.TempCtoF(tempValues[3]);
                        tempValues[4] = SharedUIMain.TempCtoF(tempValues[4]);
                        tempValues[5] = SharedUIMain.TempCtoF(tempValues[5]);
                    }
                    break;
                case FanModeTypeCalvelin.Custom:

                    // CustomTemp1 to CustomTemp6 already come back in the display unit from their
                    // getters, so no conversion follows here, unlike the preset cases.
                    rpmValues[0] = CustomRPM1 * MaxRPM * 0.01;
                    rpmValues[1] = CustomRPM2 * MaxRPM * 0.01;
                    rpmValues[2] = CustomRPM3 * MaxRPM * 0.01;
                    rpmValues[3] = CustomRPM4 * MaxRPM * 0.01;
                    rpmValues[4] = CustomRPM5 * MaxRPM * 0.01;
                    rpmValues[5] = CustomRPM6 * MaxRPM * 0.01;


                    tempValues[0] = CustomTemp1;
                    tempValues[1] = CustomTemp2;
                    tempValues[2] = CustomTemp3;
                    tempValues[3] = CustomTemp4;
                    tempValues[4] = CustomTemp5;
                    tempValues[5] = CustomTemp6;

                    break;
            }

            // Until the final assignment the field is null. A listener reading CustomCurve in that
            // window gets a fresh empty collection from the lazy getter, which the final
            // assignment then replaces with tempCurve. The null assignment and the final one each
            // raise "CustomCurve", so bound views are told twice, the second time with the filled
            // collection.
            CustomCurve = null;

            // An empty collection is filled with all eight points. Otherwise the existing points
            // are updated in place, which relies on the collection holding at least eight items,
            // as the fill branch leaves it.
            if (tempCurve.Count <= 0)
            {
                tempCurve.Add(new CurveData(rpmValues[0], 0));
                tempCurve.Add(new CurveData(rpmValues[0], tempValues[0]));
                tempCurve.Add(new CurveData(rpmValues[1], tempValues[1]));
                tempCurve.Add(new CurveData(rpmValues[2], tempValues[2]));
                tempCurve.Add(new CurveData(rpmValues[3], tempValues[3]));
                tempCurve.Add(new CurveData(rpmValues[4], tempValues[4]));
                tempCurve.Add(new CurveData(rpmValues[5], tempValues[5]));

                if (CommonVM != null)
                {
                    // The final 90 °C point is converted only when CommonVM exists and shows
                    // Fahrenheit; without CommonVM it stays 90.
                    if (CommonVM.ShowTempFahrenheit)
                        tempCurve.Add(new CurveData(rpmValues[5], SharedUIMain.TempCtoF(90)));
                    else
                        tempCurve.Add(new CurveData(rpmValues[5], 90));
                }
                else
                    tempCurve.Add(new CurveData(rpmValues[5], 90));
            }
            else
            {

                // Points are changed in place, keeping the same CurveData instances. The indices
                // map as in the fill branch: points 0 and 1 share the lowest speed, and points 6
                // and 7 share the highest.
                tempCurve[0].RPMValue = rpmValues[0];
                tempCurve[1].RPMValue = rpmValues[0];
                tempCurve[2].RPMValue = rpmValues[1];
                tempCurve[3].RPMValue = rpmValues[2];
                tempCurve[4].RPMValue = rpmValues[3];
                tempCurve[5].RPMValue = rpmValues[4];
                tempCurve[6].RPMValue = rpmValues[5];
                tempCurve[7].RPMValue = rpmValues[5];


                tempCurve[0].TempValue = 0;
                tempCurve[1].TempValue = tempValues[0];
                tempCurve[2].TempValue = tempValues[1];
                tempCurve[3].TempValue = tempValues[2];
                tempCurve[4].TempValue = tempValues[3];
                tempCurve[5].TempValue = tempValues[4];
                tempCurve[6].TempValue = tempValues[5];
                // Point 7 is first set to 90 and then replaced by its Fahrenheit value when that
                // unit is shown.
                tempCurve[7].TempValue = 90;
                if (CommonVM != null && CommonVM.ShowTempFahrenheit)
                    tempCurve[7].TempValue = SharedUIMain.TempCtoF(90);
            }


            CustomCurve = tempCurve;
        }
        /// <summary>
        /// Public backing field of TimerValue; writing it directly skips FinalTime, UpdateValues
        /// and the notification.
        /// </summary>
        public int intTimer;
        public double intTimerReading;
        public static double FinalTime;

        /// <summary>
        /// maxRPM starts at 0, so every RPM point stays 0 until MaxRPM is set and the curve is
        /// rebuilt.
        /// </summary>
        double maxValue = 4000;
        double stepValue = 1000;
        double value = 0;
        double maxRPM = 0;
        double targetRpm = 0;
        double targetPwm = 0;
        double targetPwmPump = 0;

        
        /// <summary>
        /// Starts at the enum's zero value, which is the mode the constructor's UpdateCurve draws.
        /// </summary>
        FanModeTypeCalvelin mode;
        PumpModeType modePump;
        bool modeExpanded;
        Guid controller;
        Model curve;

        RPMDeviceTypeCalvelin rpmTypeCalvelin;
        string units;

        /// <summary>
        /// Used by every long name other than the two ChillControl VI ones. The defaults run from
        /// 25 to 35 °C in steps of two.
        /// </summary>
        [DataMember]
        double customTemp1 = 25;
        [DataMember]
        double customTemp2 = 27;
        [DataMember]
        double customTemp3 = 29;
        [DataMember]
        double customTemp4 = 31;
        [DataMember]
        double customTemp5 = 33;
        [DataMember]
        double customTemp6 = 35;
        // Kept in Celsius too, and saved like customTemp1..6, since the properties save the shown unit.
        [DataMember]
        double _customTemp1 = 25;
        [DataMember]
        double _customTemp2 = 27;
        [DataMember]
        double _customTemp3 = 29;
        [DataMember]
        double _customTemp4 = 31;
        [DataMember]
        double _customTemp5 = 33;
        [DataMember]
        double _customTemp6 = 35;

        /// <summary>
        /// Default percentages of MaxRPM: 25, 35, 60, 75, 90 and 100.
        /// </summary>
        [DataMember]
        double customRPM1 = 25;
        [DataMember]
        double customRPM2 = 35;
        [DataMember]
        double customRPM3 = 60;
        [DataMember]
        double customRPM4 = 75;
        [DataMember]
        double customRPM5 = 90;
        [DataMember]
        double customRPM6 = 100;
        /// <summary>
        /// Unlike _customTemp1 to _customTemp6, these copies for the ChillControl VI names carry no
        /// DataMember, so they are saved and restored only through the CustomRPM properties.
        /// </summary>
        double _customRPM1 = 25;
        double _customRPM2 = 35;
        double _customRPM3 = 60;
        double _customRPM4 = 75;
        double _customRPM5 = 90;
        double _customRPM6 = 100;

        string _isVisible = "Visible";
        Visibility isVisibleSpeed = Visibility.Hidden;

        PumpDividerType rpmDivider = PumpDividerType.One;

        /// <summary>
        /// Null until the CustomCurve getter first runs or UpdateCurve assigns it.
        /// </summary>
        RadObservableCollection<CurveData> customCurve;

        /// <summary>
        /// Overrides the base hook that the setters call. The string keys passed in are not read:
        /// each run rewrites every applicable parameter and then rebuilds the curve.
        /// </summary>
        protected override void UpdateValues(params string[] parameters)
        {
            if (!Init && Device != null)
            {
                // Init is set before any property is read. A nested call made meanwhile, for
                // instance by a listener reacting to the RPMTypeCalvelin getter's events, skips
                // the device writes and only rebuilds the curve.
                Init = true;

                // The device lock is waited for, so the snapshot and the copy below run under it.
                System.Threading.Monitor.Enter(devLock);

                // Taken before any write, so the comparison at the end can tell whether the writes
                // changed the device; Model's copy constructor and != decide what counts as a
                // change.
                Model snapshot = new Model(Device);

                // The H80iGT test accepts any long name that begins with "H80iGT", compared
                // ordinally.
                if (LongName == "ChillControl VI Fan" || LongName == "ChillControl VI Pump" ||
                    LongName == "Calvelin VI USB Device Fan T0_Fan" || LongName == "Calvelin VI USB Device Fan T0_Pump" || 
                    LongName.StartsWith("H80iGT", StringComparison.Ordinal) || LongName == "H80iGT Cooler Fan")
                {
                    IsEnable = false;
                }
                else
                    IsEnable = true;

                // Settings are written only under keys the device already has. The exceptions are
                // the Controller block, which also writes TargetRpm, CurveRpm and CurveTemp, and
                // the TempSP and SpeedSP blocks, which fill in all six keys once any one exists.
                if (Device.Parameter.ContainsKey("Statistics"))
                    Device.Parameter["Statistics"] = TimerValue;

                if (Device.Parameter.ContainsKey("Mode"))
                    Device.Parameter["Mode"] = ((int)Mode);

                if (Device.Parameter.ContainsKey("ModePump"))
                    Device.Parameter["ModePump"] = ((int)ModePump);

                if (Device.Parameter.ContainsKey("MaxRpm"))
                    Device.Parameter["MaxRpm"] = (int)MaxRPM;

                if (Device.Parameter.ContainsKey("TargetPwm"))
                    Device.Parameter["TargetPwm"] = TargetPwm;

                if (Device.Parameter.ContainsKey("TargetRpm"))
                    Device.Parameter["TargetRpm"] = TargetRpm;

                // Reading RPMTypeCalvelin here fires its getter's side effects. Only Fan and Pump
                // map to a DeviceType; any other value leaves "RPMType" unchanged.
                if (Device.Parameter.ContainsKey("RPMType"))
                {
                    if (RPMTypeCalvelin == RPMDeviceTypeCalvelin.Fan)
                        Device.Parameter["RPMType"] = (int)DeviceType.Fan;
                    else if (RPMTypeCalvelin == RPMDeviceTypeCalvelin.Pump)
                        Device.Parameter["RPMType"] = (int)DeviceType.Pump;
                }

                if (Device.Parameter.ContainsKey("Controller"))
                {
                    Device.Parameter["Controller"] = Controller;

                    // "TargetRpm" is also added here when the device did not have it yet.
                    Device.Parameter["TargetRpm"] = TargetRpm;
                    // Only the first five RPM points go into "CurveRpm", and five temperatures
                    // into "CurveTemp", while the SpeedSP and TempSP keys carry all six.
                    Device.Parameter["CurveRpm"] = new double[] { CustomRPM1, CustomRPM2, CustomRPM3, CustomRPM4, CustomRPM5 };
                    // These temperatures are read through the getters, in the display unit, so they
                    // are converted back to Celsius as the TempSP values are.
                    Device.Parameter["CurveTemp"] = new double[] { CustomTemp1, CustomTemp2, CustomTemp3, CustomTemp4, CustomTemp5 }.Select(t => CommonVM != null && CommonVM.ShowTempFahrenheit ? SharedUIMain.TempFtoC(t) : t).ToArray();
                }

                // If the device has any one of the six keys, all six are written, adding any that
                // are missing. Values are first written as shown and then overwritten in Celsius
                // when ShowTempFahrenheit is set, so a point shown as 77 °F is sent as
                // TempFtoC(77).
                if (Device.Parameter.ContainsKey("TempSP1") || Device.Parameter.ContainsKey("TempSP2") ||
                    Device.Parameter.ContainsKey("TempSP3") || Device.Parameter.ContainsKey("TempSP4") ||
                    Device.Parameter.ContainsKey("TempSP5") || Device.Parameter.ContainsKey("TempSP6"))
                {
                    Device.Parameter["TempSP1"] = CustomTemp1;
                    Device.Parameter["TempSP2"] = CustomTemp2;
                    Device.Parameter["TempSP3"] = CustomTemp3;
                    Device.Parameter["TempSP4"] = CustomTemp4;
                    Device.Parameter["TempSP5"] = CustomTemp5;
                    Device.Parameter["TempSP6"] = CustomTemp6;

                    if (CommonVM != null && CommonVM.ShowTempFahrenheit)
                    {
                        Device.Parameter["TempSP1"] = SharedUIMain.TempFtoC(CustomTemp1);
                        Device.Parameter["TempSP2"] = SharedUIMain.TempFtoC(CustomTemp2);
                        Device.Parameter["TempSP3"] = SharedUIMain.TempFtoC(CustomTemp3);
                        Device.Parameter["TempSP4"] = SharedUIMain.TempFtoC(CustomTemp4);
                        Device.Parameter["TempSP5"] = SharedUIMain.TempFtoC(CustomTemp5);
                        Device.Parameter["TempSP6"] = SharedUIMain.TempFtoC(CustomTemp6);
                    }
                }


                if (Device.Parameter.ContainsKey("SpeedSP1") || Device.Parameter.ContainsKey("SpeedSP2") ||
                    Device.Parameter.ContainsKey("SpeedSP3") || Device.Parameter.ContainsKey("SpeedSP4") ||
                    Device.Parameter.ContainsKey("SpeedSP5") || Device.Parameter.ContainsKey("SpeedSP6"))
                {
                    // Same all-or-none rule as the temperatures. The percentages go across
                    // unconverted, not as rpm.
                    Device.Parameter["SpeedSP1"] = CustomRPM1;
                    Device.Parameter["SpeedSP2"] = CustomRPM2;
                    Device.Parameter["SpeedSP3"] = CustomRPM3;
                    Device.Parameter["SpeedSP4"] = CustomRPM4;
                    Device.Parameter["SpeedSP5"] = CustomRPM5;
                    Device.Parameter["SpeedSP6"] = CustomRPM6;
                }

                // Reads the static flag, so every device that has this key receives the same
                // value.
                if (Device.Parameter.ContainsKey("isPWMFanControl"))
                    Device.Parameter["isPWMFanControl"] = isPWMFanControl;

                // "control_mode" always receives Custom's number, whatever Mode holds; the
                // selected mode itself travels in "Mode".
                if (Device.Parameter.ContainsKey("control_mode"))
                    Device.Parameter["control_mode"] = ((int)FanModeTypeCalvelin.Custom);

                // The event, carrying the device itself, is published only when the device
                // compares unequal to the snapshot.
                if ((snapshot != Device))
                SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent() { Data = Device });


                Init = false;

                System.Threading.Monitor.Exit(devLock);
            }
            // Runs on every call, even when Device is null or another update is in progress, so
            // the chart does not depend on the device being present.
            UpdateCurve();
        }

        /// <summary>
        /// Backs the static IsPWMFanControl; false until set, and not saved with any device.
        /// </summary>
        private static bool isPWMFanControl = false;

        /// <summary>
        /// A pwm of -1 means leave TargetPwm alone. Only the first call of an override saves the
        /// mode, and TargetPwm when a pwm is given, so repeated overrides still restore the state
        /// from before the first one. Starting from Balanced, OverrideMode(FixedPWM, 80) saves
        /// Balanced and the old PWM, then sets FixedPWM and 80. A later OverrideMode(Performance)
        /// changes Mode but keeps the saved Balanced.
        /// </summary>
        public void OverrideMode(FanModeTypeCalvelin mode, double pwm = -1)
        {
            if (!overrideMode)
            {
                backupMode = Mode;

                if (pwm != -1)
                {
                    backupTargetPwm = TargetPwm;
                }

                overrideMode = true;
            }

            // Mode is set before TargetPwm, so when a pwm is given UpdateValues runs twice, the
            // first time with the old PWM. This also marks IsUserSelectedMode.
            Mode = mode;

            if (pwm != -1)
                TargetPwm = pwm;
        }

        double backupTargetPwm;

        /// <summary>
        /// Does nothing unless an override is active. The PWM is restored only while Mode still
        /// holds FixedPWM, and before Mode goes back, so the device sees the saved PWM first.
        /// backupTargetPwm holds only what the first override call saved, and only if that call
        /// passed a pwm.
        /// </summary>
        public void RestoreMode()
        {
            if (overrideMode)
            {
                overrideMode = false;

                if (this.mode == FanModeTypeCalvelin.FixedPWM)
                    TargetPwm = backupTargetPwm;

                Mode = backupMode;
            }
        }

        FanModeTypeCalvelin backupMode;
        PumpModeType backupModePump;

        /// <summary>
        /// True from the first OverrideMode call until RestoreMode; it gates both the saving of
        /// backups and the restore.
        /// </summary>
        bool overrideMode;

        #region IHandle<TempConvertEvent> Members

        /// <summary>
        /// Converts nothing itself: stored temperatures stay in Celsius, and the notifications make
        /// bindings re-read the CustomTemp getters in the new unit. UpdateCurve then recomputes the
        /// chart temperatures. UpdateValues is not called, so device parameters are rewritten only
        /// on the next update.
        /// </summary>
        public void Handle(TempConvertEvent message)
        {
            OnPropertyChanged("CustomTemp1");
            OnPropertyChanged("CustomTemp2");
            OnPropertyChanged("CustomTemp3");
            OnPropertyChanged("CustomTemp4");
            OnPropertyChanged("CustomTemp5");
            OnPropertyChanged("CustomTemp6");
            OnPropertyChanged("MaxTempCurve");
            OnPropertyChanged("MaxTemp");
            OnPropertyChanged("TempUnit");
            UpdateCurve();
        }

        #endregion
    }
}
