/*
 * Holds the UI state of one LED device of type T0_Led: a live reading, four step colours, a mode,
 * and temperature thresholds with their colours. It also holds flags and values for light, fade
 * and throb, and a high-temperature limit. Setters call UpdateValues, which takes a snapshot of
 * the device model under devLock, writes every setting straight into Device.Parameter and
 * publishes UpdateDataBEEvent only if the model differs from the snapshot. Slider drags hold back
 * writes of the step colours until the drag ends, and the override methods swap in a temporary
 * colour or mode that the restore methods put back. Temperatures are kept in Celsius and converted
 * to and from the shown unit.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows;
using System.Timers;


namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Serialized by data contract as LEDDeviceCalvelin, with object identity kept for shared
    /// references.
    /// </summary>
    [DataContract(Name = "LEDDeviceCalvelin", IsReference = true)]
    public class LEDDeviceViewModelCalvelin : DeviceViewModel, IHandle<TempConvertEvent>
    {
        /// <summary>
        /// Raw reading behind Value and HotValue; not serialized and not written to the device.
        /// </summary>
        private Color value;

        /// <summary>
        /// normalColor, color0_alt and color1_alt are refreshed on every Mode change from Color0,
        /// Color1 and Color2 respectively.
        /// </summary>
        [DataMember]
        private Color normalColor;
        [DataMember]
        private Color color0_alt;
        /// <summary>
        /// Here the backing fields are data members themselves, and so are the Color0 to Color3
        /// properties. In UpdateValues, Color0 feeds the main intensities, Color1 the high values
        /// and Color2 the fade values.
        /// </summary>
        [DataMember]
        private Color color0, color1, color2, color3;
        private Color normalColor1;
        /// <summary>
        /// Public field backing TempUnit; the getter overwrites it whenever CommonVM shows Celsius
        /// or Fahrenheit.
        /// </summary>
        public string tempUnit;
        private LedModeTypeCalvelin mode;
        private bool pulseOn = false;
        /// <summary>
        /// High limit in Celsius, written to the device as highTemp.
        /// </summary>
        private double highTemp = 50.0;
        private bool isLightEnable = false;
        private bool isHighTempEnable = false;
        private bool isThrobEnable = false;
        private bool isFadeEnable = false;


        [DataMember]
        private Color color1_alt;
        [DataMember]
        private Color color1_tmp;

        /// <summary>
        /// Static, so one value is shared by every instance of this class.
        /// </summary>
        private static bool isPWMFanControl = false;

        /// <summary>
        /// Sent as they are as fadeThrobInt and throbSeq; no range is checked here.
        /// </summary>
        private int fadeThrobInt, throbSeq;

        private LedCyclingType cycling = LedCyclingType.Two;

        private Guid controller;

        private Color coldColor = Colors.Green, warmColor = Colors.Orange, hotColor = Colors.Red;
        /// <summary>
        /// Thresholds stored in Celsius; the ColdTemp, WarmTemp and HotTemp properties convert
        /// them.
        /// </summary>
        [DataMember]
        private double coldTemp = 20.0, warmTemp = 35.0, hotTemp = 55.0;

        public LEDDeviceViewModelCalvelin()
        {
            Type = DeviceType.T0_Led;
        }
        /// <summary>
        /// Each read derives the unit symbol again from CommonVM. If neither Celsius nor Fahrenheit
        /// is shown, the last set or derived symbol is returned, which is null until one exists.
        /// </summary>
        public string TempUnit
        {
            get
            {
                if (CommonVM.ShowTempCelsius)
                    tempUnit = "°C";
                else if (CommonVM.ShowTempFahrenheit)
                    tempUnit = "°F";
                return tempUnit;
            }
            set
            {
                tempUnit = value;
                OnPropertyChanged("TempUnit");
            }
        }
        /// <summary>
        /// Reads and takes the limit in the shown unit. When CommonVM is null the value is taken as
        /// Celsius, unlike the threshold getters, which return 0 then. Negative input, in the shown
        /// unit, is ignored.
        /// </summary>
        [DataMember]
        public double HighTemp
        {
            get
            {
                if (CommonVM != null)
                {
                    if (CommonVM.ShowTempCelsius)
                        return highTemp;
                    else
                        return SharedUIMain.TempCtoF(highTemp);
                }
                else
                {
                    return highTemp;
                }
            }
            set
            {
                if (value < 0.0)
                    return;

                if (CommonVM != null)
                {
                    if (CommonVM.ShowTempCelsius)
                        highTemp = value;
                    else
                        highTemp = SharedUIMain.TempFtoC(value);
                }
                else
                {
                    highTemp = value;
                }
                UpdateValues();
                OnPropertyChanged("HighTemp");
            }
        }
        /// <summary>
        /// Like ThrobSeq, there is no equality check: every assignment, even of the same number,
        /// writes to the device and raises the notice.
        /// </summary>
        [DataMember]
        public int FadeThrobInt
        {
            get
            {
                return fadeThrobInt;
            }
            set
            {
                fadeThrobInt = value;
                UpdateValues();
                OnPropertyChanged("FadeThrobInt");
            }
        }
        [DataMember]
        public int ThrobSeq
        {
            get
            {
                return throbSeq;
            }
            set
            {
                throbSeq = value;
                UpdateValues();
                OnPropertyChanged("ThrobSeq");
            }
        }
        /// <summary>
        /// The four enable flags write and notify only on a real change, and go to the device as
        /// isLightEnable, isHighTempEnable, isThrobEnable and isFadeEnable.
        /// </summary>
        [DataMember]
        public bool LightEnable
        {
            get
            {
                return isLightEnable;
            }
            set
            {
                if (isLightEnable != value)
                {
                    isLightEnable = value;
                    UpdateValues();
                    OnPropertyChanged("LightEnable");
                }
            }
        }
        [DataMember]
        public bool HighTempEnable
        {
            get
            {
                return isHighTempEnable;
            }
            set
            {
                if (isHighTempEnable != value)
                {
                    isHighTempEnable = value;
                    UpdateValues();
                    OnPropertyChanged("HighTempEnable");
                }
            }
        }
        [DataMember]
        public bool ThrobEnable
        {
            get
            {
                return isThrobEnable;
            }
            set
            {
                if (isThrobEnable != value)
                {
                    isThrobEnable = value;
                    UpdateValues();
                    OnPropertyChanged("ThrobEnable");
                }
            }
        }
        [DataMember]
        public bool FadeEnable
        {
            get
            {
                return isFadeEnable;
            }
            set
            {
                if (isFadeEnable != value)
                {
                    isFadeEnable = value;
                    UpdateValues();
                    OnPropertyChanged("FadeEnable");
                }
            }
        }
        /// <summary>
        /// Static property over the shared isPWMFanControl flag; setting it raises no notice and
        /// writes nothing to the device.
        /// </summary>
        [DataMember]
        public static bool IsPWMFanControlLed
        {
            get
            {
                return isPWMFanControl;
            }
            set
            {
                isPWMFanControl = value;
            }
        }

        /// <summary>
        /// Clamps a channel sum into 112 to 255 for HotValue.
        /// </summary>
        private byte clip(int x)
        {
            if (x < 112)
                return 112;
            else if (x > 255)
                return 255;
            else
                return (byte)x;
        }

        /// <summary>
        /// Same brightening as in LEDDeviceViewModel: an offset of 112 + max/2 is added to each
        /// channel and clipped. Example: reading (0, 0, 200) gives offset 212 and (212, 212, 255).
        /// </summary>
        public Color HotValue
        {
            get
            {
                int max = 0;
                if (max < value.R) max = value.R;
                if (max < value.G) max = value.G;
                if (max < value.B) max = value.B;
                max = 112 + max / 2;
                return Color.FromArgb(255, clip(value.R + max), clip(value.G + max), clip(value.B + max));
            }
        }

        public Color Value
        {
            get
            {
                // Adds a 112 grey to the reading through Color.Add before display.
                return Color.Add(value, Color.FromRgb(112, 112, 112));
            }
            set
            {
                // A real change clears the device error and notifies both Value and HotValue.
                if (this.value != value)
                {
                    this.value = value;
                    ClearError(ErrorSource.Device);
                    OnPropertyChanged("Value");
                    OnPropertyChanged("HotValue");
                }
            }
        }

        [DataMember]
        public Color Color0
        {
            get
            {
                return color0;
            }
            set
            {
                if (color0 != value)
                {
                    color0 = value;
                    // During a drag only the notice is raised; dragEnded writes the colours once.
                    if (!isDragging)
                        UpdateValues();
                    OnPropertyChanged("Color0");
                }
            }
        }

        [DataMember]
        public Color Color1
        {
            get
            {
                return color1;
            }
            set
            {
                if (color1 != value)
                {
                    color1 = value;
                    if (!isDragging)
                        UpdateValues();
                    OnPropertyChanged("Color1");
                }
            }
        }

        [DataMember]
        public Color Color2
        {
            get
            {
                return color2;
            }
            set
            {
                if (color2 != value)
                {
                    color2 = value;
                    if (!isDragging)
                        UpdateValues();
                    OnPropertyChanged("Color2");
                }
            }
        }

        [DataMember]
        public Color Color3
        {
            get
            {
                return color3;
            }
            set
            {
                if (color3 != value)
                {
                    color3 = value;
                    if (!isDragging)
                        UpdateValues();
                    OnPropertyChanged("Color3");
                }
            }
        }

        [DataMember]
        public LedModeTypeCalvelin Mode
        {
            get
            {
                return mode;
            }
            set
            {
                // On every change Color0, Color1 and Color2 are stashed first and then restored in
                // the matching mode. Because the stash is taken from the current colours just
                // before, the restore assigns the same colour, the Color setter sees no change,
                // and the explicit UpdateValues does the write. A mode not matched by the switch,
                // or any change while a mode override is active, writes nothing here; the new mode
                // reaches the device on the next UpdateValues.
                if (mode != value)
                {
                    color0_alt = color1;
                    normalColor = color0;
                    color1_alt = color2;
                    mode = value;
                    if (!overrideMode)
                    {
                        switch (mode)
                        {
                            case LedModeTypeCalvelin.Normal:
                                Color0 = normalColor;
                                UpdateValues();
                                break;
                            case LedModeTypeCalvelin.Temperature:
                                Color1 = color0_alt;
                                UpdateValues();
                                break;
                        }
                    }
                    OnPropertyChanged("Mode");
                }
            }
        }

        [DataMember]
        public LedCyclingType Cycling
        {
            get
            {
                return cycling;
            }
            set
            {
                if (cycling != value)
                {
                    cycling = value;
                    UpdateValues();
                    OnPropertyChanged("Cycling");
                }
            }
        }

        [DataMember]
        public bool PulseOn
        {
            get
            {
                return pulseOn;
            }
            set
            {
                if (pulseOn != value)
                {
                    pulseOn = value;
                    UpdateValues();
                    OnPropertyChanged("PulseOn");
                }
            }
        }

        [DataMember]
        public Color ColdColor
        {
            get
            {
                return coldColor;
            }
            set
            {
                if (coldColor != value)
                {
                    coldColor = value;
                    UpdateValues();
                    OnPropertyChanged("ColdColor");
                }
            }
        }

        [DataMember]
        public Color WarmColor
        {
            get
            {
                return warmColor;
            }
            set
            {
                if (warmColor != value)
                {
                    warmColor = value;
                    UpdateValues();
                    OnPropertyChanged("WarmColor");
                }
            }
        }

        [DataMember]
        public Color HotColor
        {
            get
            {
                return hotColor;
            }
            set
            {
                if (hotColor != value)
                {
                    hotColor = value;
                    UpdateValues();
                    OnPropertyChanged("HotColor");
                }
            }
        }

        /// <summary>
        /// Returns 0 when CommonVM is null, otherwise the Celsius field in the shown unit. The
        /// setter drops negative input and raises WarmTemp first when needed, so cold &lt;= warm
        /// &lt;= hot is kept through chained setters.
        /// </summary>
        public double ColdTemp
        {
            get
            {
                if (CommonVM == null)
                    return 0.0;
                if (CommonVM.ShowTempCelsius)
                    return coldTemp;
                else
                    return SharedUIMain.TempCtoF(coldTemp);
            }
            set
            {
                if (value < 0.0)
                    return;

                if (value > WarmTemp)
                    WarmTemp = value;

                if (CommonVM.ShowTempCelsius)
                    coldTemp = value;
                else
                    coldTemp = SharedUIMain.TempFtoC(value);

                UpdateValues();
                OnPropertyChanged("ColdTemp");
            }
        }

        public double WarmTemp
        {
            get
            {
                if (CommonVM == null)
                    return 0.0;
                if (CommonVM.ShowTempCelsius)
                    return warmTemp;
                else
                    return SharedUIMain.TempCtoF(warmTemp);
            }
            set
            {
                if (value < 0.0)
                    return;

                // WarmTemp pushes HotTemp up or ColdTemp down before storing itself. Example in
                // Celsius with 20, 35, 55: setting 60 first makes HotTemp 60, then warmTemp 60.
                if (value > HotTemp)
                    HotTemp = value;

                if (value < ColdTemp)
                    ColdTemp = value;

                if (CommonVM.ShowTempCelsius)
                    warmTemp = value;
                else
                    warmTemp = SharedUIMain.TempFtoC(value);

                UpdateValues();
                OnPropertyChanged("WarmTemp");
            }
        }

        public double HotTemp
        {
            get
            {
                if (CommonVM == null)
                    return 0.0;
                if (CommonVM.ShowTempCelsius)
                    return hotTemp;
                else
                    return SharedUIMain.TempCtoF(hotTemp);
            }
            set
            {
                if (value < 0.0)
                    return;

                // Lowering HotTemp below WarmTemp first lowers WarmTemp, which may lower ColdTemp.
                if (value < WarmTemp)
                    WarmTemp = value;

                if (CommonVM.ShowTempCelsius)
                    hotTemp = value;
                else
                    hotTemp = SharedUIMain.TempFtoC(value);

                UpdateValues();
                OnPropertyChanged("HotTemp");
            }
        }

        /// <summary>
        /// Upper end for threshold input: 212 when Fahrenheit is shown, else 100.
        /// </summary>
        public double MaxTemp
        {
            get
            {
                if (CommonVM.ShowTempFahrenheit)
                {
                    return 212;
                }
                else
                {
                    return 100;
                }
            }
        }

        [DataMember]
        public Guid Controller
        {
            get
            {
                return controller;
            }
            set
            {
                if (controller != value)
                {
                    controller = value;
                    UpdateValues();
                    OnPropertyChanged("Controller");
                }
            }
        }

        /// <summary>
        /// While true, the Color0 to Color3 setters skip UpdateValues; only dragStarted and
        /// dragEnded change it.
        /// </summary>
        private bool isDragging = false;
        private RelayCommand dragStartedCommand, dragEndedCommand;
        /// <summary>
        /// Commands are created on first read and reused.
        /// </summary>
        public RelayCommand DragStartedCommand
        {
            get
            {
                return dragStartedCommand ?? (dragStartedCommand = new RelayCommand(param => this.dragStarted()));
            }
        }
        public RelayCommand DragCompletedCommand
        {
            get
            {
                return dragEndedCommand ?? (dragEndedCommand = new RelayCommand(param => this.dragEnded()));
            }
        }

        public void dragStarted()
        {
            isDragging = true;
        }

        public void dragEnded()
        {
            isDragging = false;
            UpdateValues();
        }

        /// <summary>
        /// Init makes nested calls return at once while a write is in progress, and nothing is done
        /// before a Device is attached.
        /// </summary>
        protected override void UpdateValues(params string[] parameters)
        {
            if (!Init && Device != null)
            {
                Init = true;
                // Waits for the device lock, so the snapshot and the writes run under it.
                System.Threading.Monitor.Enter(devLock);
                // Taken before any write, so the comparison below sees the state from before this
                // call.
                Model snapshot = new Model(Device);
                // Mode is written as its own value, and Cycling is not written at all here.
                Device.Parameter["Mode"] = (int)Mode;
                Device.Parameter["CycleStep"] = new string[] { Color0.ToString(), Color1.ToString(), Color2.ToString(), Color3.ToString() };
                Device.Parameter["PulseEnable"] = PulseOn;
                Device.Parameter["Controller"] = Controller;
                Device.Parameter["TempColor_Rgb"] = new string[] { ColdColor.ToString(), WarmColor.ToString(), HotColor.ToString() };
                // The thresholds are read in the shown unit, so they are converted back to Celsius,
                // as highTemp is.
                Device.Parameter["TempColor_Temp"] = CommonVM != null && !CommonVM.ShowTempCelsius ? new double[] { SharedUIMain.TempFtoC(ColdTemp), SharedUIMain.TempFtoC(WarmTemp), SharedUIMain.TempFtoC(HotTemp) } : new double[] { ColdTemp, WarmTemp, HotTemp };
                // Color0 channels become the main LED intensities, Color2 the fade colour and
                // Color1 the high colour, each channel as an int from 0 to 255.
                Device.Parameter["redledintensity"] = (int)Color0.R;
                Device.Parameter["greenledintensity"] = (int)Color0.G;
                Device.Parameter["blueledintensity"] = (int)Color0.B;
                Device.Parameter["fadeR"] = (int)Color2.R;
                Device.Parameter["fadeG"] = (int)Color2.G;
                Device.Parameter["fadeB"] = (int)Color2.B;
                Device.Parameter["highR"] = (int)Color1.R;
                Device.Parameter["highG"] = (int)Color1.G;
                Device.Parameter["highB"] = (int)Color1.B;
                // Written first in the shown unit and, when Fahrenheit is shown, replaced by the
                // Celsius value, so the device gets Celsius; with CommonVM null, HighTemp is
                // already Celsius.
                Device.Parameter["highTemp"] = HighTemp;
                if (CommonVM != null && !CommonVM.ShowTempCelsius)
                    Device.Parameter["highTemp"] = SharedUIMain.TempFtoC(HighTemp);

                Device.Parameter["fadeThrobInt"] = FadeThrobInt;

                Device.Parameter["throbSeq"] = ThrobSeq;

                Device.Parameter["isLightEnable"] = LightEnable;
                Device.Parameter["isFadeEnable"] = FadeEnable;


                Device.Parameter["isThrobEnable"] = ThrobEnable;

                Device.Parameter["isHighTempEnable"] = HighTempEnable;

                // Compares the two models by their values, so only a real change is published.
                if (snapshot != Device)
                {
                    SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = Device });
                }
                // Init is cleared before the lock is released, so the next caller finds it ready.
                Init = false;
                System.Threading.Monitor.Exit(devLock);
            }
        }

        private bool overrideColor = false;
        private Color backupColor;
        /// <summary>
        /// The first override saves Color0 as an opaque copy; later overrides keep that backup, so
        /// RestoreColor returns to the colour from before the first override.
        /// </summary>
        public void OverrideColor(Color color)
        {
            if (!overrideColor)
            {
                backupColor = Color.FromRgb(Color0.R, Color0.G, Color0.B);
                overrideColor = true;
            }

            Color0 = color;
        }

        /// <summary>
        /// Without an earlier override this sets Color0 to opaque black, the default backup.
        /// </summary>
        public void RestoreColor()
        {
            overrideColor = false;
            Color0 = Color.FromRgb(backupColor.R, backupColor.G, backupColor.B);
        }

        private bool overrideMode = false;
        private LedModeTypeCalvelin backupMode;
        /// <summary>
        /// Keeps the mode from before the first override; later calls only change Mode.
        /// </summary>
        public void OverrideMode(LedModeTypeCalvelin mode)
        {
            if (!overrideMode)
            {
                backupMode = Mode;
                overrideMode = true;
            }

            Mode = mode;
        }
        /// <summary>
        /// Mode is set while overrideMode is still true, so this change writes nothing to the
        /// device and restores no colours; the flag is cleared only afterwards.
        /// </summary>
        public void RestoreMode()
        {
            Mode = backupMode;
            overrideMode = false;
        }

        /// <summary>
        /// Raises notices for every unit-dependent property so bindings read them again in the new
        /// unit; the stored values stay in Celsius.
        /// </summary>
        public void Handle(TempConvertEvent message)
        {
            OnPropertyChanged("ColdTemp");
            OnPropertyChanged("WarmTemp");
            OnPropertyChanged("HotTemp");
            OnPropertyChanged("HighTemp");
            OnPropertyChanged("TempUnit");
        }

    }
}
