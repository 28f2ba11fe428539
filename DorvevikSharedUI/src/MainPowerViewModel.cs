/*
 * Presents the main power-supply readings: input power, output power and efficiency, each with a
 * running maximum, display text and chart. Constructing one replaces whatever power device
 * CommonVM already holds. It deletes the old power and PSU devices and clears the shared power
 * lists, then registers the new model and reads its first values. The readings pass through
 * setters that also raise the maxima, ResetMax lowers the maxima back to the current readings, and
 * UpdateCharts rebuilds the three charts with an axis scale chosen from the supply's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;

using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Charting;
using Telerik.Windows.Data;

namespace Dorvevik.Shared.UI
{
    [DataContract(Name = "MainPower", IsReference = true)]
    public class MainPowerViewModel : PowerItemViewModel
    {
		/// <summary>
		/// The maxima start at 0, so a reading becomes the maximum only when it is above 0 and
		/// above every earlier reading.
		/// </summary>
		private double power;
		private double maxPower;
		private double powerOut;
		private double maxPowerOut;
		private double efficiency;
		private double maxEfficiency;

		private RelayCommand resetMax;
		public RelayCommand ResetMax
		{
			get
			{
				if (resetMax == null)
				{
					resetMax = new RelayCommand((param) =>
					{
						ResetMaxCommand();
					});
				}
				return resetMax;
			}
		}
		/// <summary>
		/// Sets each maximum to the current reading, which may be lower, and notifies only the
		/// formatted maximum texts.
		/// </summary>
		private void ResetMaxCommand()
		{
			maxPower = power;
			maxPowerOut = powerOut;
			maxEfficiency = efficiency;
			
			OnPropertyChanged("MaxPower");
			OnPropertyChanged("MaxPowerOut");
			OnPropertyChanged("MaxEfficiency");
		}

        private ChartViewModel powerChart;
		private ChartViewModel powerOutChart;
		private ChartViewModel efficiencyChart;

        public MainPowerViewModel(Model dev)
            : base(dev, PowerType.Power)
        {
			// Only one main power device is kept, so an existing one is torn down first.
			if (CommonVM.PowerDevice != null)
			{
				CommonVM.ShowOCP = Visibility.Hidden;
				CommonVM.ShowMultirail = Visibility.Collapsed;
				// The loop walks this separate list rather than the shared collections that are
				// cleared below.
				var powerDevices = CommonVM.PowerDeviceList.ToList();
				var psuDevices = CommonVM.AllDeviceList.Where(p => p.SubType == SubDeviceType.PSU).ToList();
				powerDevices.AddRange(psuDevices);
				foreach (var p in powerDevices)
				{
					p.DeleteDevice();
				}
				CommonVM.PowerDeviceList.Clear();
				CommonVM.PowerList.Clear();
				CommonVM.PowerDevice = null;
				CommonVM.SelectedDevices.Clear();
				CommonVM.SelectedPowerDevices.Clear();				
			}
			
			CommonVM.PowerDevice = dev;
			// The parameters must hold boxed doubles, because the casts fail on any other type.
			// Going through the setters makes each first reading its maximum as well, when it is
			// positive.
			this.Power = (double)dev.Parameter["PowerIn"];
			this.PowerOut = (double)dev.Parameter["PowerOut"];
			this.Efficiency = (double)dev.Parameter["Efficiency"];

			//-- The strings of the UI
			var rm = new ResourceManager("Dorvevik.Resources.System.System", Assembly.GetEntryAssembly());
			var ci = SelectedCulture.ReadReg();

			strCalEfficiency = rm.GetString("strCalEfficiency", ci);
			strEfficiency = rm.GetString("strEfficiency", ci);
			strPowerP = rm.GetString("strPower", ci);
			strPowerInMax = rm.GetString("strPowerInMax", ci);
			strPowerOutMax = rm.GetString("strPowerOutMax", ci);
			strResetMax = rm.GetString("strResetMax", ci);
			// These three and strOCP get a trailing " : " so that a value can follow them.
			strPowerIn = rm.GetString("strPowerIn", ci) + " : ";
			strPowerOut = rm.GetString("strPowerOut", ci) + " : ";
			strEfficiencyTip = rm.GetString("strEfficiency", ci) + " : ";
			strOCP = rm.GetString("strOCP", ci) + " : ";
			//-- end of the strings of the UI
		}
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

		#region Bind Property
		/// <summary>
		/// The maximum texts and the current power texts use one decimal (123.456 gives "123.5"),
		/// while efficiency uses two.
		/// </summary>
		public string MaxPower { get { return maxPower.ToString("F1"); } }
		public string MaxPowerOut { get { return maxPowerOut.ToString("F1"); } }
		public string MaxEfficiency { get { return maxEfficiency.ToString("F1"); } }

		public string TextPower { get { return String.Format("{0:F1}", power); } }
		public string TextPowerOut { get { return String.Format("{0:F1}", powerOut); } }
		public string TextEfficiency { get { return String.Format("{0:F2}", efficiency); } }
		#endregion

		/// <summary>
		/// Writes value whether or not it differs and reports whether the old entry compared
		/// unequal; with no device, nothing is written and false is returned.
		/// </summary>
		private bool SetParameter(Model device, string parameter, TextObject value)
		{
			if (device != null)
			{
				bool changed = (device.Parameter[parameter] != value);
				device.Parameter[parameter] = value;
				return changed;
			}
			return false;
		}
		[DataMember] 
		public double Power
        {
			get
			{
				return power;
			}
			set
            {
				// Keeps maxPower at or above power: a larger reading raises it here, and only
				// ResetMax lowers it.
				if (maxPower < value)
				{
					maxPower = value;
					OnPropertyChanged("MaxPower");
				}

				if (power != value)
				{
					power = value;
					OnPropertyChanged("TextPower");
					OnPropertyChanged("Power");
				}
            }
        }

		[DataMember]
		public double PowerOut
		{
			get
			{
				return powerOut;
			}
			set
			{
				if (maxPowerOut < value)
				{
					maxPowerOut = value;
					OnPropertyChanged("MaxPowerOut");
				}

				if (powerOut != value)
				{
					powerOut = value;
					OnPropertyChanged("PowerOut");
					OnPropertyChanged("TextPowerOut");
				}
			}
		}
		[DataMember]
		public double Efficiency
		{
			get
			{
				return efficiency;
			}
			set
			{
				if (maxEfficiency < value)
				{
					maxEfficiency = value;
					OnPropertyChanged("MaxEfficiency");
				}

				if (efficiency != value)
				{
					efficiency = value;
					OnPropertyChanged("Efficiency");
					OnPropertyChanged("TextEfficiency");
				}
			}
		}

        public ChartViewModel PowerChart
        {
            get { return this.powerChart; }
            set
            {
                if (this.powerChart != value)
                {
                    this.powerChart = value;
                    this.OnPropertyChanged("PowerChart");
                }
            }
        }

		public ChartViewModel PowerOutChart
		{
			get { return this.powerOutChart; }
			set
			{
				if (this.powerOutChart != value)
				{
					this.powerOutChart = value;
					this.OnPropertyChanged("PowerOutChart");
				}
			}
		}

		public ChartViewModel EfficiencyChart
		{
			get { return this.efficiencyChart; }
			set
			{
				if (this.efficiencyChart != value)
				{
					this.efficiencyChart = value;
					this.OnPropertyChanged("EfficiencyChart");
				}
			}
		}

        /// <summary>
        /// Each call builds all three charts anew, replaces the previous chart objects and starts a
        /// timer on each new one.
        /// </summary>
        internal override void UpdateCharts()
        {
			// These defaults apply when no supply name can be found.
			int powerMax = 1200;
			int stepValue = 200;
			string psuName = "";
			var dev = this.Device;
			if (dev == null)
				return;

			// The name comes from the device's own PsuName parameter, or else from the device in
			// CommonVM.deviceList whose Udid equals this device's Parent. If neither exists, the
			// name stays empty.
			if (dev.Parameter.ContainsKey("PsuName"))
				psuName = (string)dev.Parameter["PsuName"];
			else
			{
				var parentDevice = CommonVM.deviceList.FirstOrDefault(p => p.Udid == dev.Parent);
				if (parentDevice != null)
					psuName = parentDevice.Name;
			}

			if (psuName != "")
			{
				// Prefixes are matched on the upper-cased name, so case does not matter. For
				// example, a lower-case name starting with the 1500 literal gives a maximum of
				// 1500 in steps of 250, and any other non-empty name gives 1000 in steps of 125.
				if (psuName.ToUpper().StartsWith("AX1200"))
				{
					powerMax = 1200;
					stepValue = 200;
				}
				else if (psuName.ToUpper().StartsWith("AX1500"))
				{
					powerMax = 1500;
					stepValue = 250;
				}
				else
				{
					powerMax = 1000;
					stepValue = 125;
				}
			}

			// Efficiency always uses a fixed range of 40 to 105 in steps of 15, whatever the
			// supply.
			EfficiencyChart = new ChartViewModel(this, PowerChartType.Efficiency)
			{
				DataMaxValue = 105,
				DataStepValue = 15,
				DataMinValue = 40
			};
			EfficiencyChart.StartTimer();

			// The input and output charts share the same maximum and step, and their minimum is
			// left at the chart's default.
			PowerChart = new ChartViewModel(this, PowerChartType.Power)
            {
                DataMaxValue = powerMax,
                DataStepValue = stepValue,               
            };
			PowerChart.StartTimer();

			PowerOutChart = new ChartViewModel(this, PowerChartType.PowerOut)
			{
				DataMaxValue = powerMax,
				DataStepValue = stepValue,
			};
			PowerOutChart.StartTimer();
		}
    }
}
