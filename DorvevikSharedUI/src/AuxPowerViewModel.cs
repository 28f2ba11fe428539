/*
 * Holds one rail's voltage and current as data-contract members, serialized with object references
 * kept. The constructor passes the device and PowerType.Aux to the base.
 */
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Voltage and current of one power-supply rail.
    /// </summary>
    [DataContract(Name = "AuxPower", IsReference = true)]
    public class AuxPowerViewModel : PowerItemViewModel
    {
        private double voltage;
        private double current;

        public AuxPowerViewModel(Model dev)
            : base(dev, PowerType.Aux)
        {
        }

        [DataMember]
        public double Voltage
        {
            get { return voltage; }
            set
            {
                // This is an exact double comparison, so assigning the same reading again raises
                // no notification. NaN never equals itself, so setting NaN always notifies.
                if (voltage != value)
                {
                    voltage = value;
                    OnPropertyChanged("Voltage");
                }
            }
        }

        [DataMember]
        public double Current
        {
            get { return current; }
            set
            {
                if (current != value)
                {
                    current = value;
                    OnPropertyChanged("Current");
                }
            }
        }
    }
}
