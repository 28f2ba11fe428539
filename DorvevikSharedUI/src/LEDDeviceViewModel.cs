/*
 * Holds the UI state of one LED device: a live colour reading, four step colours, a mode, pulse
 * and cycling settings, and three temperature thresholds with their colours. Most setters call
 * UpdateValues, which writes every setting into the device model under devLock and publishes
 * UpdateDataBEEvent when any write reports a change. Mode switches stash and restore Color0 per
 * mode. Slider drags hold back writes of the step colours until the drag ends. The override
 * methods swap in a temporary colour or mode that the restore methods put back.
 */
using System;
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows;


namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Serialized by data contract under the name LEDDevice; IsReference keeps object identity when
    /// the same instance is referenced more than once in a graph.
    /// </summary>
    [DataContract(Name = "LEDDevice", IsReference = true)]
    public class LEDDeviceViewModel : DeviceViewModel, IHandle<TempConvertEvent>
    {
        /// <summary>
        /// Raw reading behind Value and HotValue; it is not serialized and UpdateValues never sends
        /// it to the device.
        /// </summary>
        private Color value;

        /// <summary>
        /// Color0 as it was when Normal mode was last left; put back when Normal is entered again.
        /// </summary>
        [DataMember]
        private Color normalColor;
        /// <summary>
        /// Color0 as it was when Cycling mode was last left; stays null until that first happens,
        /// so entering Cycling before then leaves Color0 as it is.
        /// </summary>
        [DataMember]
        private Color? color0_alt = null;

        /// <summary>
        /// Backing fields of Color0 to Color3, which are serialized through those properties and
        /// sent together as the CycleStep array.
        /// </summary>
        private Color color0, color1, color2, color3;
        private LedModeType mode = LedModeType.Normal;
        private bool pulseOn = false;
        private LedCyclingType cycling = LedCyclingType.Two;

        private Guid controller;

        /// <summary>
        /// The fields are not data members; the ColdColor, WarmColor and HotColor properties are.
        /// </summary>
        private Color coldColor = Colors.Green, warmColor = Colors.Orange, hotColor = Colors.Red;
        /// <summary>
        /// Thresholds are stored in Celsius whatever unit is shown; the ColdTemp, WarmTemp and
        /// HotTemp properties convert on read and write.
        /// </summary>
        [DataMember]
        private double coldTemp = 20.0, warmTemp = 35.0, hotTemp = 55.0;

        public LEDDeviceViewModel()
        {
            Type = DeviceType.Led;
        }

        /// <summary>
        /// Clamps a channel sum into the range 112 to 255 for HotValue.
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
        /// Brightened form of the reading: the largest channel m becomes an offset 112 + m/2, which
        /// is added to each channel and clipped. Example: reading (40, 100, 20) gives m = 100 and
        /// offset 162, sums 202, 262 and 182, and after clip (202, 255, 182), fully opaque.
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
                // Adds a 112 grey to the stored reading with Color.Add before display.
                return Color.Add(value, Color.FromRgb(112, 112, 112));
            }
            set
            {
                // Only a real change clears the device error and raises notices for Value and,
                // because it is derived from the same field, HotValue.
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
                    // During a slider drag only the change notice is raised; dragEnded sends the
                    // final colours once.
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
        public LedModeType Mode
        {
            get
            {
                return mode;
            }
            set
            {
                if (mode != value)
                {

                    // Before switching, the current Color0 is stashed under the mode being left,
                    // so Normal and Cycling each keep their own main colour.
                    if (mode == LedModeType.Cycling)
                    {
                        color0_alt = color0;
                    }
                    else if (mode == LedModeType.Normal)
                    {
                        normalColor = color0;
                    }
                    mode = value;
                    // While a mode override is active, the mode is written but the saved colours
                    // are not put back into Color0.
                    if (!overrideMode)
                    {
                        // Example: in Normal with Color0 red, switching to Cycling stores red as
                        // normalColor; if Color0 is then set to blue and Normal is chosen again,
                        // blue goes to color0_alt and Color0 returns to red. The explicit
                        // UpdateValues after each restore still writes the new mode when Color0
                        // did not change and its setter wrote nothing.
                        switch (mode)
                        {
                            case LedModeType.Normal:
                                Color0 = normalColor;
                                UpdateValues();
                                break;
                            case LedModeType.Cycling:
                                if (color0_alt.HasValue)
                                    Color0 = color0_alt.Value;
                                UpdateValues();
                                break;
                            // Temperature keeps Color0 as it is, and leaving Temperature stashes
                            // nothing.
                            case LedModeType.Temperature:
                                UpdateValues();
                                break;
                        }
                    }
                    else
                        UpdateValues();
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
        /// Reads and takes the threshold in the shown unit; with CommonVM null the value is treated
        /// as Fahrenheit. Negative input, in the shown unit, is ignored without a notice. A value
        /// above WarmTemp first raises WarmTemp, which can in turn raise HotTemp, keeping cold
        /// &lt;= warm &lt;= hot. Example in Celsius with 20, 35, 55: setting 40 makes WarmTemp 40
        /// and then ColdTemp 40, each setter calling UpdateValues.
        /// </summary>
        public double ColdTemp
        {
            get
            {
                if (CommonVM != null && CommonVM.ShowTempCelsius)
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

                if (CommonVM != null && CommonVM.ShowTempCelsius)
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
                if (CommonVM != null && CommonVM.ShowTempCelsius)
                    return warmTemp;
                else
                    return SharedUIMain.TempCtoF(warmTemp);
            }
            set
            {
                // WarmTemp pushes a neighbour on either side, up to HotTemp or down to ColdTemp,
                // before storing its own value; the nested setters do not call back into WarmTemp
                // because the new value already lies on the right side of it.
                if (value < 0.0)
                    return;

                if (value > HotTemp)
                    HotTemp = value;

                if (value < ColdTemp)
                    ColdTemp = value;

                if (CommonVM != null && CommonVM.ShowTempCelsius)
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
                if (CommonVM != null && CommonVM.ShowTempCelsius)
                    return hotTemp;
                else
                    return SharedUIMain.TempCtoF(hotTemp);
            }
            set
            {
                if (value < 0.0)
                    return;

                // Lowering HotTemp below WarmTemp drags WarmTemp down too, which may drag ColdTemp
                // down.
                if (value < WarmTemp)
                    WarmTemp = value;

                if (CommonVM != null && CommonVM.ShowTempCelsius)
                    hotTemp = value;
                else
                    hotTemp = SharedUIMain.TempFtoC(value);

                UpdateValues();
                OnPropertyChanged("HotTemp");
            }
        }

        /// <summary>
        /// Upper end for threshold input: the boiling point of water in the shown unit.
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
        /// True between dragStarted and dragEnded; while true the Color0 to Color3 setters skip
        /// UpdateValues.
        /// </summary>
        private bool isDragging = false;
        private RelayCommand dragStartedCommand, dragEndedCommand;
        /// <summary>
        /// Created on first read and then reused; the two commands only flip isDragging through
        /// dragStarted and dragEnded.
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
            // Sends the colours changed during the drag in a single write.
            UpdateValues();
        }

        /// <summary>
        /// Init doubles as a re-entry guard, so nested calls from setters return at once while a
        /// write runs, and nothing is written before a Device is attached. Each SetValue result is
        /// joined with a non-short-circuit &amp;=, so every value is written even after one reports
        /// a change. A false result from any of them triggers the publish below.
        /// </summary>
        protected override void UpdateValues(params string[] parameters)
        {
            if (!Init && Device != null)
            {
                bool unchanged = true;

                Init = true;

                // Waits for the device lock, so the writes run under it.
                System.Threading.Monitor.Enter(devLock);

                // In Cycling mode the device gets the cycling count, cast to int, in place of the
                // mode value.
                if (Mode == LedModeType.Cycling)
                    unchanged &= SetValue("Mode", (int)Cycling);
                else
                    unchanged &= SetValue("Mode", (int)Mode);

                unchanged &= SetValue("CycleStep", new string[] { Color0.ToString(), Color1.ToString(), Color2.ToString(), Color3.ToString() });
                unchanged &= SetValue("PulseEnable", PulseOn);
                unchanged &= SetValue("Controller", Controller);

                unchanged &= SetValue("CycleStep", new string[] { Color0.ToString(), Color1.ToString(), Color2.ToString(), Color3.ToString() });
                unchanged &= SetValue("TempColor_Rgb", new string[] { ColdColor.ToString(), WarmColor.ToString(), HotColor.ToString() });
                unchanged &= SetValue("TempColor_Temp", new double[] { ColdTemp, WarmTemp, HotTemp });


                // When Fahrenheit is shown, or CommonVM is null and the getters read as Fahrenheit,
                // the thresholds are written again in Celsius, replacing the values above.
                if (CommonVM == null || !CommonVM.ShowTempCelsius)
                    unchanged &= SetValue("TempColor_Temp", new double[] { SharedUIMain.TempFtoC(ColdTemp), SharedUIMain.TempFtoC(WarmTemp), SharedUIMain.TempFtoC(HotTemp) });

                // Published at most once per call, after all writes and while the lock is still
                // held.
                if (unchanged == false)
                    SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent() { Data = Device });

                Init = false;

                System.Threading.Monitor.Exit(devLock);
            }
        }

        /// <summary>
        /// Holds the colour from before the first OverrideColor call; repeated overrides keep that
        /// first backup, so RestoreColor returns to the pre-override colour. The copy is made with
        /// FromRgb, so the backup is always opaque.
        /// </summary>
        private bool overrideColor = false;
        private Color backupColor;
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
        /// Without an earlier override, backupColor is the default Color, so this sets Color0 to
        /// opaque black.
        /// </summary>
        public void RestoreColor()
        {
            overrideColor = false;
            Color0 = Color.FromRgb(backupColor.R, backupColor.G, backupColor.B);
        }

        /// <summary>
        /// Mode from before the first OverrideMode call; later overrides leave it alone.
        /// </summary>
        private bool overrideMode = false;
        private LedModeType backupMode;
        public void OverrideMode(LedModeType mode)
        {
            if (!overrideMode)
            {
                backupMode = Mode;
                overrideMode = true;
            }

            Mode = mode;
        }
        /// <summary>
        /// Mode is set while overrideMode is still true, so returning to the saved mode does not
        /// put back stashed colours; the flag is cleared only afterwards.
        /// </summary>
        public void RestoreMode()
        {
            Mode = backupMode;
            overrideMode = false;
        }

        /// <summary>
        /// Stored thresholds stay in Celsius; raising the notices makes bindings read them again in
        /// the newly chosen unit.
        /// </summary>
        public void Handle(TempConvertEvent message)
        {
            OnPropertyChanged("ColdTemp");
            OnPropertyChanged("WarmTemp");
            OnPropertyChanged("HotTemp");
        }

    }
}
