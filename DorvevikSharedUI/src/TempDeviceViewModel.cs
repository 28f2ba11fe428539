/*
 * Presents one device reading as a temperature, or as derived watts, amps or volts. Each new
 * reading goes through the Value setter into calcValue. On the first call calcValue fixes TempType
 * from the subtype and either the reading's size or the hub channel. It then smooths temperatures
 * directly, while other types become a voltage that is averaged over an eight-slot ring and scaled
 * with clamps. UpdateUnits picks the label, and TempConvertEvent swaps °C and °F. Controller and
 * TimerValue changes are pushed into Device.Parameter by UpdateValues, under a shared lock, and an
 * UpdateDataBEEvent is published when the device changed.
 */
using System;
using System.Runtime.Serialization;
using Telerik.Windows.Controls;
using System.Threading;

namespace Dorvevik.Shared.UI
{
    [DataContract(Name = "TempDevice", IsReference = true)]
    public class TempDeviceViewModel : DeviceViewModel, IHandle<TempConvertEvent>
    {
        [DataMember]
        private TempDeviceType tempType = TempDeviceType.Temperature;
        private double value;
        private string units;
        private double maxValue = 100;
        private double stepValue = 20;
        private bool groupEnabled;
        /// <summary>
        /// This is a ring buffer of recent voltages. filterCount -1 means it has not yet been
        /// seeded.
        /// </summary>
        private double[] filterValues = new double[8];
        private int filterCount = -1;
        /// <summary>
        /// initType is serialized, so a restored instance that had already detected its type skips
        /// detection in calcValue.
        /// </summary>
        [DataMember]
        private bool initType = false;

        public int intTimer;
        public double intTimerReading;
        /// <summary>
        /// FinalTime is static, so every instance shares it, and each TimerValue write overwrites
        /// it.
        /// </summary>
        public static double FinalTime;

        private Guid controller = Guid.Empty;

        public TempDeviceViewModel() : base()
        {
            
        }

        [DataMember]
        public Guid Controller
        {
            set  
            { 
                // Guid.Empty clears the controller when the device leaves its group.
                if (controller != value)
                { 
                    controller = value;
                    OnPropertyChanged("Controller");
                    UpdateValues("Controller");
                }
            }
            get  
            { 
                return controller;
            }
        }

        public int TimerValue
        {
            set
            {
                // The static FinalTime also takes the value. UpdateValues then copies TimerValue
                // into Device.Parameter["Statistics"] if that key exists.
                intTimer = value;
                FinalTime = intTimer;
                UpdateValues("Statistics");
                OnPropertyChanged("TimerValue");
            }
            get
            {
                return intTimer;
            }
        }
        public string TextValue
        {
            get 
            {
                // A and V show two decimals and every other unit shows one; for example 3.3 with
                // "V" gives "3.30".
                switch (units)
                {
                    case "°C":
                    case "°F":
                        return value.ToString("F1");
                    case "W":
                        return value.ToString("F1");
                    case "A":
                    case "V":
                        return value.ToString("F2");
                    default:
                        return value.ToString("F1");
                }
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
                // The incoming raw reading is compared with the processed value that calcValue
                // stored, not with the previous raw input.
                if (this.value != value)
                {                           
                    calcValue(value);

                    OnPropertyChanged("Value");
                    OnPropertyChanged("TextValue");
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
                    OnPropertyChanged("TextValue");
                }
            }
        }
      
        public TempDeviceType TempType
        {
            get 
            {
                // Every read re-syncs the field from the base Type by numeric cast, so the base
                // Type is what decides the result.
                tempType = (TempDeviceType)Type;
                return tempType;
            }
            set 
            {
                if (tempType != value)
                {
                    tempType = value;
                    // Both enums are cast by number, and the value is then recomputed from the
                    // device's current reading under the new type.
                    Type = (DeviceType)value;
                    UpdateUnits();
                    calcValue((double)Device.Value);
                    OnPropertyChanged("TempType");
                    OnPropertyChanged("Value");
                    OnPropertyChanged("TextValue");
                }
            }
        }

        public bool TypeEnabled
        {
            get
            {
                // Always true, so type selection is never disabled.
                return true;
            }
        }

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
        public bool GroupEnabled
        {
            get 
            {
                return groupEnabled;
            }
            set 
            {
                if (groupEnabled != value)
                {
                    groupEnabled = value;
                    OnPropertyChanged("GroupEnabled");
                }
            }
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            // DataContractSerializer builds objects without running constructors or field
            // initializers, so this buffer, which is not serialized, arrives null and is recreated
            // here.
            if (filterValues == null)
            {
                filterValues = new double[8];
            }
        }

        public void calcValue(double val)
        {
            // Scales the reading by 256 for the threshold below; for example, val 78.9 gives
            // 20198.4, which is at most 20215, so the type becomes Temperature.
            double d16Val = val * 256;
            // Detection runs once. Subtypes other than Default, Old and Hub leave TempType as it
            // is but still set initType.
            if (!initType)
            {
                if ((SubType == SubDeviceType.Default) || (SubType == SubDeviceType.Old))
                {
                    if (d16Val <= 20215)
                        TempType = TempDeviceType.Temperature;
                    else
                        TempType = TempDeviceType.GPUPowerNode;
                }
                else if (SubType == SubDeviceType.Hub)
                {
                    int channel = (int)Device.Parameter["Channel"];
                    // Hub channels 0–3 are temperatures, and channel 4 and above are voltages.
                    if (channel < 4)
                        TempType = TempDeviceType.Temperature;
                    else
                        TempType = TempDeviceType.Voltage;
                }
                initType = true;
            }

            if ((TempType == TempDeviceType.Temperature) ||
                 ((TempType == TempDeviceType.CurrentSense12V) && (SubType == SubDeviceType.Robbins)))
            {
                // A step smaller than 1 moves only delta*|delta|; for example, a step of 0.5 moves 0.25.
                // This damps jitter while larger steps pass through in full.
                double delta = val - value;
                if (Math.Abs(delta) < 1) value += (delta * Math.Abs(delta));
                else value += delta;

                // A reading of zero or below flags a device error, and a positive reading clears
                // it.
                if (value > 0)
                    ClearError(ErrorSource.Device);
                else
                    SetError(ErrorSource.Device);
            }
            else
            {
                double voltage;
                double filterSum = 0, newValue = 0;
                if (SubType == SubDeviceType.Old)
                {
                    // The Old subtype is linear in d16Val; for example, val 100 gives d16Val
                    // 25600, and 3.3 × (56976 − 51200) / 65520 ≈ 0.291 V.
                    voltage = (3.3 * (56976 - d16Val * 2)) / 65520;
                }   
                else
                {
                    // For example, val 25 gives exp(3380 / 298.15) ≈ 83840, and 3.3 / (1 + 0.475)
                    // ≈ 2.24 V.
                    voltage = (3.3 / (1 + (39820.4 / Math.Exp(3380 / (val + 273.15)))));
                }

                // Seeding every slot with the first voltage makes the average start at that
                // voltage instead of being pulled toward zero.
                if (filterCount < 0)
                {
                    filterCount = 0;
                    for (int i = 0; i < filterValues.Length; i++)
                        filterValues[i] = voltage;
                    filterSum = voltage;
                }
                else
                {
                    // The index steps 1, 2, …, 7, 0 and overwrites the oldest slot.
                    if (filterCount < (filterValues.Length - 1))
                        filterCount++;
                    else
                        filterCount = 0;

                    filterValues[filterCount] = voltage;
                    for (int i = 0; i < filterValues.Length; i++)
                        filterSum += filterValues[i];
                    
                    // This is the mean of all eight slots, so a single jump in voltage moves the
                    // average by one eighth per reading and is fully reflected after eight
                    // readings.
                    filterSum /= filterValues.Length;
                }

                if (TempType == TempDeviceType.GPUPowerNode)
                {
                    // For example, 1.0 V gives 12 × 0.328 / 0.0604 ≈ 65.2 W. The result is floored
                    // at 0 and capped at 150.
                    double pwmWatts = 12 * (filterSum - 0.672) / 0.0604;
                    pwmWatts = Math.Max(pwmWatts, 0);
                    newValue = pwmWatts;
                    if (newValue > 150)
                        newValue = 150;
                }
                else if (TempType == TempDeviceType.CurrentSense12V)
                {
                    // For example, 2.2 V gives about 83.3 A, capped at 115.
                    newValue = 37.878787994384766 * filterSum;
                    if (newValue > 115)
                        newValue = 115;
                }
                else
                {
                    // The voltage type passes the averaged voltage through, capped at 3.3.
                    newValue = filterSum;
                    if (newValue > 3.3)
                        newValue = 3.3;
                }

                // Applies a floor of 0 to all three derived types.
                if (newValue < 0)
                    newValue = 0;
                value = newValue;
            }

             // Refreshed after each reading so the label follows both the current TempType and the
             // CommonVM temperature setting.
             UpdateUnits();
        }

        private void UpdateUnits()
        {
            switch (TempType)
            {
                case TempDeviceType.Temperature:
                    // Celsius is checked first. If neither flag is set, and likewise for
                    // ChassisDial, Units keeps its previous value.
                    if (CommonVM.ShowTempCelsius)
                    {
                        Units = "°C";
                    }
                    else if (CommonVM.ShowTempFahrenheit)
                    {
                        Units = "°F";
                    }
                    break;
                case TempDeviceType.ChassisDial:
                    break;
                case TempDeviceType.GPUPowerNode:
                    Units = "W";
                    break;
                case TempDeviceType.Voltage:
                    Units = "V";
                    break;
                case TempDeviceType.CurrentSense12V:
                    Units = "A";
                    break;
            }
        }

        #region IHandle<TempConvertEvent> Members

        public void Handle(TempConvertEvent message)
        {
            // Only the label of a temperature changes (W, A and V keep theirs). Value is not
            // converted here, and the notifications make bindings re-read the display text.
            if (Units == "°C" || Units == "°F") Units = (message.IsCelsius == true) ? "°C" : "°F";
            OnPropertyChanged("Value");
            OnPropertyChanged("TextValue");
        }

        #endregion

        protected override void UpdateValues(params string[] parameters)
        {
            // Init marks an update in progress, and a call arriving while it is set returns
            // without doing anything.
            if (!Init)
            {
                if (Device != null)
                {
                    Init = true;
                    // The snapshot is taken before the writes and compared with Device after them,
                    // so UpdateDataBEEvent is published only when the != comparison finds a
                    // difference.
                    Model snapshot = new Model(Device);
                    // Waits up to 500 ms for the shared devLock but carries on even without it,
                    // and releases the lock only if it was taken.
                    bool lockTaken = Monitor.TryEnter(DeviceViewModel.devLock, 500);

                    // Whatever names are passed in, both Statistics and Controller are written,
                    // each only if its key already exists.
                    if (Device.Parameter.ContainsKey("Statistics"))
                    {
                        Device.Parameter["Statistics"] = TimerValue;
                        
                    }

                    if (Device.Parameter.ContainsKey("Controller"))
                    {
                        Device.Parameter["Controller"] = Controller;
                    }

                    if (snapshot != Device)
                        SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent { Data = Device});
                    Init = false;
                    if (lockTaken)
                        Monitor.Exit(DeviceViewModel.devLock);
                }
            }
        }
    }
}
