using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// One entry of the power list, built from a power-supply model. PowerType tells the kinds
    /// apart; the subclasses are known types so a saved power list can be restored.
    /// </summary>
    [DataContract(Name = "PowerItem", IsReference = true)]
    [KnownType(typeof(MainPowerViewModel))]
    [KnownType(typeof(OcpPowerViewModel))]
    [KnownType(typeof(AuxPowerViewModel))]
    public class PowerItemViewModel : DeviceViewModel
    {
        private PowerType powerType = PowerType.Null;

        /// <summary>
        /// Set while a slider is being dragged, so intermediate values are not written to the
        /// device.
        /// </summary>
        protected bool isDragging = false;

        /// <summary>
        /// Init stays true until the entry is inserted into the power list, so filling in the first
        /// readings writes nothing back to the device.
        /// </summary>
        public PowerItemViewModel(Model dev, PowerType type)
        {
            Init = true;
            powerType = type;
            ID = dev.Udid;
            Name = dev.Name;
            Parent = dev.Parent;
            Type = DeviceType.PMBus;
            Device = dev;
        }

        [DataMember]
        public PowerType PowerType
        {
            get { return powerType; }
            set
            {
                if (powerType != value)
                {
                    powerType = value;
                    OnPropertyChanged("PowerType");
                }
            }
        }

        public string strOCP { get; set; }

        /// <summary>
        /// Sort key of the power panels: the rail number held in the device value, the same order
        /// the power list is kept in.
        /// </summary>
        public int Order
        {
            get { return (Device == null) ? 0 : (int)Device.Value; }
        }

        /// <summary>
        /// Entries with charts rebuild their axes from the device name; the others have none.
        /// </summary>
        internal virtual void UpdateCharts()
        {
        }
    }
}
