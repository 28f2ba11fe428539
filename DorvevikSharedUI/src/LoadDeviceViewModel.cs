/*
 * Holds one load reading, its per-item values, its units and the controller it belongs to. Only
 * Units and Controller are data-contract members, so Value and Values are not serialized. Setting
 * Value also announces TextValue, the one-decimal text derived from it.
 */
using System;
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// A load (percent) device, such as the CPU load: the overall value plus one value per item
    /// (per core) in Values.
    /// </summary>
    [DataContract(Name = "LoadDevice", IsReference = true)]
    public class LoadDeviceViewModel : DeviceViewModel
    {
        private double value;
        private double[] values;
        private string units;
        private Guid controller = Guid.Empty;

        public LoadDeviceViewModel()
            : base()
        {
        }

        public double Value
        {
            get { return value; }
            set
            {
                if (this.value != value)
                {
                    this.value = value;
                    OnPropertyChanged("Value");
                    // TextValue has no setter of its own, so it is announced here; without this
                    // line, bindings keep showing the old text.
                    OnPropertyChanged("TextValue");
                }
            }
        }

        public string TextValue
        {
            // Formats with the current culture: for example, 42.67 gives "42.7", or "42,7" where
            // the decimal separator is a comma.
            get { return value.ToString("F1"); }
        }

        public double[] Values
        {
            get { return values; }
            set
            {
                // There is no equality check. Changing items inside the same array raises nothing,
                // so bindings only see a change when a new array is assigned.
                values = value;
                OnPropertyChanged("Values");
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
        public Guid Controller
        {
            get { return controller; }
            set
            {
                if (controller != value)
                {
                    controller = value;
                    OnPropertyChanged("Controller");
                }
            }
        }
    }
}
