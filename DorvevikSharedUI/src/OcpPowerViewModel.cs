/*
 * Holds a rail's over-current protection settings, the enable flag and the current limit, together
 * with its measured current. Changing IsOCP, or changing CurrentLimit while no slider is dragged,
 * writes both settings into the device's parameters. It then publishes an UpdateDataBEEvent
 * carrying the device, unless Init shows that an update is already in progress.
 */
using System.Runtime.Serialization;

using Telerik.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    [DataContract(Name = "OcpPower", IsReference = true)]
    public class OcpPowerViewModel : PowerItemViewModel
    {
        private bool isOCP;
        private double current = -10000;
        private double currentLimit = 20;
        public bool IsNew = true;

        public OcpPowerViewModel(Model dev)
            : base(dev, PowerType.OCP)
        {
			//The title string of the UI
			var rm = new System.Resources.ResourceManager("Dorvevik.Resources.System.System", System.Reflection.Assembly.GetEntryAssembly());
			var ci = SelectedCulture.ReadReg();

			// A fixed English suffix follows the localized prefix.
			strOCP = rm.GetString("strOCP", ci) + " OCP (Multi-Rail Mode)";
		}

        #region Bind Property
        public string CurrentText
        {
            get
            {
                return current.ToString("0.0000");
            }
            // The assigned value is ignored; setting it only makes bindings reread current,
            // formatted to four decimals (1.5 gives "1.5000").
            set
            {
                OnPropertyChanged("CurrentText");
            }
        }
        #endregion

        [DataMember]
        public double Current
        {
            get
            {
                return current;
            }
            set
            {
                if (current != value)
                {
                    current = value;
                    OnPropertyChanged("Current");
					OnPropertyChanged("CurrentText");
				}
            }
        }

        [DataMember]
        public double CurrentLimit
        {
            get
            {
                return currentLimit;
            }
            set
            {
                if (currentLimit != value)
                {
                    currentLimit = value;
                    OnPropertyChanged("CurrentLimit");
					// While dragging, the limit is stored and notified but not sent to the device.
					if (!isDragging)
						UpdateValues();
				}
            }
        }

        [DataMember]
        public bool IsOCP
        {
            get
            {
                return isOCP;
            }
            set
            {
                if (isOCP != value)
                {
                    isOCP = value;
                    OnPropertyChanged("IsOCP");
                    UpdateValues();
                }
            }
        }
		protected override void UpdateValues(params string[] parameters)
        {
			if (!Init && Device != null)
            {
                // Init also acts as a guard: it is true while the write is in progress, so a
                // nested UpdateValues call does nothing.
                Init = true;
				var dev = Device;
				// Only keys the device already has are written, and no new keys are added.
				if (dev.Parameter.ContainsKey("CurrentLimit"))
					dev.Parameter["CurrentLimit"] = CurrentLimit;
				if (dev.Parameter.ContainsKey("OCPEnabled"))
					dev.Parameter["OCPEnabled"] = IsOCP;
				SharedUIMain.EventAggr.Publish(new UpdateDataBEEvent() { Data = dev });
				Init = false;
            }

        }
    }
}
