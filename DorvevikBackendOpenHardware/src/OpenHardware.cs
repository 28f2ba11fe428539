/*
 * Builds a device tree from OpenHardwareMonitor: one root entry for the computer, a node entry per
 * hardware item found, and attached entries for temperatures, fans and CPU load and temperature.
 * InitModule creates the root and starts a background thread that opens a Computer. That
 * Computer's HardwareAdded callback builds the nodes and their sensor entries. The same thread
 * then loops, sending UpdateVisitor through the hardware and pushing every entry to the message
 * handler. managed_devices and all_devices share the same Guid keys; managed_devices is what the
 * host receives. Fan entries are driven by UpdateVisitor.UpdateFanControl, which steps PWM duty
 * toward a target rpm.
 */
using Dorvevik.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OpenHardwareMonitor.Hardware;

namespace Dorvevik.Backend
{
	/// <summary>
	/// Publishes a single root entry for the local computer and attaches one node entry per CPU,
	/// GPU, disk or mainboard under it. All entries share the dictionaries returned to the host.
	/// </summary>
	public class OpenHardware : IPlugin
	{
		/// <summary>
		/// The update loop calls Update on this for every entry on each pass.
		/// </summary>
		public MessageHandler Message { get; set; }

		/// <summary>
		/// Returned to the host by InitModule and UpdateModule. Keys are entry Udids; the value is
		/// the write-back to call with a changed entry (UpdateFanControl for fans) or null for
		/// read-only entries.
		/// </summary>
		Dictionary<Guid, Action<Model>> managed_devices = new Dictionary<Guid, Action<Model>>();

		/// <summary>
		/// Every published entry by Udid. The loop walks a snapshot of its values each pass, and
		/// UpdateCPU looks entries up here to refresh them instead of creating them again.
		/// </summary>
		Dictionary<Guid, Model> all_devices = new Dictionary<Guid, Model>();

		/// <summary>
		/// Created and opened on the background thread started by InitModule.
		/// </summary>
		Computer computer;

        public void SetMessageHandler(MessageHandler Message)
        {
            this.Message = Message;
        }

        public void SetAppDataPath(string AppDataPath)
        {

		}

        #region Everything

        /// <summary>
        /// Loaded from config key "OHM.KnownFans" in InitModule and saved back after every loop
        /// pass. PopulateSensors republishes an entry from here when its Udid matches a fan
        /// sensor's Udid.
        /// </summary>
        Dictionary<Model, IControl> known_fans;

        /// <summary>
        /// Root entry made in InitModule; each hardware node takes it as Parent and derives its
        /// Udid from it.
        /// </summary>
        public Model bridge;

		/// <summary>
		/// Stored as an int in a fan entry's "Mode" parameter and cast back in UpdateFanControl.
		/// Quiet, Balanced and Performance use built-in curves, Custom uses the entry's own
		/// CurveRpm/CurveTemp, and Rpm uses the stored TargetRpm. Pwm and Maximum set the duty
		/// directly, and Default hands the fan back.
		/// </summary>
		public enum FanMode : int
		{
			Quiet = 0,
			Balanced = 1,
			Performance = 2,
			Custom = 3,
			Rpm = 4,
			Pwm = 5,
			Maximum = 6,
			Default = 7,
		}

		/// <summary>
		/// Piecewise linear map from temperature to rpm over five points. GetRpm reads indexes 0 to
		/// 4, so both arrays need at least five values, with temp ascending. The constructor keeps
		/// the arrays given, not copies of them.
		/// </summary>
		public class Curve
		{
			public readonly double[] rpms, temp;
			public Curve(double[] rpms, double[] temp)
			{ 
				this.rpms = rpms;
				this.temp = temp;
			}

			/// <summary>
			/// Returns rpms[0] at or below temp[0] and rpms[4] at or above temp[4]. Otherwise it
			/// picks the segment i with temp[i] &lt;= _temp &lt; temp[i+1] and interpolates inside
			/// it.
			/// </summary>
			public double GetRpm(double _temp)
			{
				int i = 0;
				if (_temp <= temp[0])
				{
					return rpms[0];
				}
				else if (_temp < temp[1])
				{
					i = 0;
				}
				else if (_temp < temp[2])
				{
					i = 1;
				}
				else if (_temp < temp[3])
				{
					i = 2;
				}
				else if (_temp < temp[4])
				{
					i = 3;
				}
				else
				{
					return rpms[4];
				}
				// Balanced curve at 31 °C: 31 < 34 gives i = 1, so
				// (31-28)/(34-28)*(1800-1500)+1500 = 1650 rpm.
				return (_temp - temp[i]) / (temp[i + 1] - temp[i]) * (rpms[i + 1] - rpms[i]) + rpms[i];
			}
		}

		public class UpdateVisitor : IVisitor
		{
			/// <summary>
			/// All three presets share the temperature points 25 to 40 °C and differ only in rpm.
			/// PopulateSensors gives each new fan the balanced curve's own array objects as its
			/// CurveRpm and CurveTemp.
			/// </summary>
			public readonly Curve _defaultQuietCurve = new Curve(new[] { 900d, 1000d, 1100d, 1200d, 1300d }, new[] { 25d, 28d, 34d, 37d, 40d });
			public readonly Curve _defaultBalancedCurve = new Curve(new[] { 1300d, 1500d, 1800d, 1900d, 2000d }, new[] { 25d, 28d, 34d, 37d, 40d });
			public readonly Curve _defaultPerformanceCurve = new Curve(new[] { 1600d, 1700d, 2200d, 2400d, 2700d }, new[] { 25d, 28d, 34d, 37d, 40d });

			/// <summary>
			/// Maps each sensor to its published entry; VisitSensor ignores any sensor not present
			/// here.
			/// </summary>
			public Dictionary<ISensor, Model> sensor_map = new Dictionary<ISensor, Model>();
			/// <summary>
			/// Fan entry Udid to its hardware control; UpdateFanControl does nothing for an entry
			/// missing here.
			/// </summary>
			public Dictionary<Guid, IControl> control_map = new Dictionary<Guid, IControl>();

			/// <summary>
			/// Set by HardwareAdded when a CPU is added. VisitHardware calls it with cpuNode after
			/// a CPU's sensors are visited.
			/// </summary>
			public Action<IHardware, Model> updateCpu;

			public Model bridge;
            /// <summary>
            /// Holds only one node, the CPU most recently added.
            /// </summary>
            public Model cpuNode;

            /// <summary>
            /// Runs one control step for a fan entry. Pwm, Maximum, Default and unknown modes set
            /// the control and return at once. Curve modes first compute TargetRpm from the
            /// temperature of the entry named in "Controller". Rpm mode keeps the stored TargetRpm.
            /// In both cases TargetPwm is nudged only when the reading is over 100 rpm from the
            /// target, then TargetPwm is written to the control.
            /// </summary>
            public void UpdateFanControl(Model dev)
			{
				if (control_map.ContainsKey(dev.Udid))
				{
					IControl control = control_map[dev.Udid];
					var mode = (FanMode)(int)dev.Parameter["Mode"];
					double timestamp;
					// Without LastUpdate the timestamp is taken as now, so the first correction's
					// step is near zero; it still records LastUpdate for the next call.
					if(!dev.Parameter.ContainsKey("LastUpdate"))
					{
						timestamp = DateTime.Now.Ticks;
					}
					else
					{
						timestamp = (double)dev.Parameter["LastUpdate"];
					}

					Curve curve = null;

					switch (mode)
					{
						case FanMode.Quiet: 
							curve = _defaultQuietCurve;
							break;
						case FanMode.Balanced: 
							curve = _defaultBalancedCurve;
							break;
						case FanMode.Performance: 
							curve = _defaultPerformanceCurve;
							break;
						case FanMode.Custom: break;
						case FanMode.Rpm: break;
						case FanMode.Pwm:
							control.SetSoftware((int)dev.Parameter["TargetPwm"]);
							return;

						// Maximum drives the fan at full duty.
						case FanMode.Maximum: control.SetSoftware(100); return;
						// Default and any unknown mode hand the fan back through SetDefault.
						default: control.SetDefault(); return;
					}

					if (mode != FanMode.Rpm)
					{
						// Only Custom reaches here with no curve, and builds one from the entry's
						// own arrays.
						if (curve == null)
						{
							curve = new Curve((double[])(dev.Parameter["CurveRpm"]), (double[])(dev.Parameter["CurveTemp"]));
						}

						// With no Controller, an empty one, or one TempMap doesn't return, the
						// reading stays 0, which GetRpm maps to rpms[0].
						double device_temp_reading = 0;
						if(dev.Parameter.ContainsKey("Controller"))
						{ 
							Guid controlling_device = (Guid)dev.Parameter["Controller"];

							if(controlling_device != Guid.Empty)
							{
								// Records the fan-to-controller link with TempMap before reading
								// the controller's entry.
								TempMap.SetDevice(dev.Udid, controlling_device);
								Model controlling_device_model = TempMap.Get(controlling_device);
								if(controlling_device_model != null)
								{
									device_temp_reading = (double)controlling_device_model.Value;
								}
							}	
						}

						dev.Parameter["TargetRpm"] = curve.GetRpm(device_temp_reading);
					}

					double targetRpm = (double)dev.Parameter["TargetRpm"];
					double rpmCurrent = (double)dev.Value;

					double realErrorRpm = targetRpm - rpmCurrent;

					// Deadband. Within 100 rpm of the target, TargetPwm and LastUpdate are left
					// unchanged, so the next step's elapsed time also includes this wait.
					if(Math.Abs(realErrorRpm) > 100)
					{
						// The stored duty is clamped into 30..100 before stepping, so a fan stored
						// at 0 starts from 30.
						double targetPwm = (double)dev.Parameter["TargetPwm"];
						if(targetPwm < 30)
						{
							targetPwm = 30;
						}
						if(targetPwm > 100)
						{
							targetPwm = 100;
						}

						double now = DateTime.Now.Ticks;
				
						// Ticks are 100 ns, so elapsed ticks / 10000 is milliseconds, and the step
						// is error/300000 per ms. Example: 600 rpm short after 750 ms gives
						// 600/300000*750 = 1.5 points of duty; bigger steps are capped at ±2.
						double pwmStep = realErrorRpm / (300000) * (now - timestamp) / 10000;
						if(pwmStep > 2)
						{
							pwmStep = 2;
						}
						else if(pwmStep < -2)
						{
							pwmStep = -2;
						}
						// The stepped duty is clamped to 30..100 again.
						double newTargetPwm = targetPwm + pwmStep;
						if(newTargetPwm > 100)
						{
							newTargetPwm = 100;
						}
						if(newTargetPwm < 30)
						{
							newTargetPwm = 30;
						}
						dev.Parameter["LastUpdate"] = now;
						dev.Parameter["TargetPwm"] = newTargetPwm;
					}

					// Reached by every curve and Rpm pass, whether or not a correction was made.
					control.SetSoftware((int)dev.Parameter["TargetPwm"]);
				}
			}

			/// <summary>
			/// computer.Accept(updateVisitor) arrives here, and Traverse hands the visitor to each
			/// hardware item.
			/// </summary>
			public void VisitComputer(IComputer computer)
			{
				computer.Traverse(this);
			}

			/// <summary>
			/// Update refreshes readings before anything is read. Sub-hardware and sensors are
			/// visited before the CPU callback runs, so CPU entries are built from fresh values.
			/// </summary>
			public void VisitHardware(IHardware hardware)
			{
				hardware.Update();

				foreach (IHardware subHardware in hardware.SubHardware)
					subHardware.Accept(this);

				foreach (ISensor sensor in hardware.Sensors)
					sensor.Accept(this);

				if (hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.CPU)
				{
					if (updateCpu != null)
					{
						updateCpu(hardware, cpuNode);
					}
				}
			}

			public void VisitSensor(ISensor sensor)
			{
				if (sensor.Hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.CPU)
				{
					//cpu sensors are read by cpu dedicated methods
					return;
				}

				if(sensor_map.ContainsKey(sensor))
				{
					Model device = sensor_map[sensor];
					// Only attached entries are touched. PopulateSensors maps only temperature and
					// fan sensors, so the Load case has nothing to do.
					if (device != null && device.Type == ModelType.Attached)
					{
						switch (sensor.SensorType)
						{
							case SensorType.Load:
								{
									break;
								}
							case SensorType.Temperature:
								{
									// Temperatures go through TempMap.Update rather than being
									// written to the entry here.
									TempMap.Update(device, sensor.Value ?? 0);	
									break;
								}
							case SensorType.Fan:
								{
									// Only a changed reading updates the entry and runs
									// UpdateFanControl. An unchanged rpm skips the control step
									// for that pass.
									if (device.Value != (double)(sensor.Value ?? 0))
									{
										device.Value = (double)(sensor.Value ?? 0);

										// With no reported maximum, the current reading stands in
										// as MaxRpm.
										device.Parameter["MaxRpm"] = sensor.Max.HasValue ? (double)sensor.Max.Value : (double)device.Value;
										device.Parameter["Detected"] = device.Value != 0d;

										UpdateFanControl(device);

										// Marks the entry as changed after a new reading.
										device.UpToDate = false;
									}
								}
								break;
						}
					} 
				}
			}

			public void VisitParameter(IParameter parameter)
			{
			}
		}

		private void updateCpuLoads(IHardware hw_device, Model device)
		{
			List<double> loads = new List<double>();
			double? total = null;
			foreach (ISensor sensor in hw_device.Sensors)
			{
				if (sensor.SensorType == SensorType.Load)
				{
					// The load sensor with Index 0 ("CPU Total") is the total and the rest are
					// per-core loads, in sensor order. Without a total (a single core) the first
					// core stands in. Total 40 and cores [30, 50] give Value 40 and Loads [30, 50].
					if (sensor.Index == 0 && total == null)
					{
						total = sensor.Value ?? 0;
						continue;
					}
					loads.Add(sensor.Value ?? 0);
				}
			}

			// Copies the list into an array, the form stored under "Loads".
			double[] core_loads = new double[loads.Count];
			for (int i = 0; i < loads.Count; i++)
			{
				core_loads[i] = loads[i];
			}

			device.Value = total ?? (loads.Count > 0 ? loads[0] : 0);
			device.Parameter["Loads"] = core_loads;
		}

		/// <summary>
		/// Gathers temperature sensors by Index. One sensor gives Value directly. With several,
		/// Intel CPUs take the first sensor named with "Package" and others one named with "Cores",
		/// storing its Index in CpuTempMode. If none is ever found, "Average" is stored instead.
		/// </summary>
		private void updateCpuTemps(IHardware hw_device, Model device)
		{
			Dictionary<int, ISensor> cpu_temps = new Dictionary<int, ISensor>();

			foreach (ISensor sensor in hw_device.Sensors)
			{
				if (sensor.SensorType == SensorType.Temperature)
				{
					cpu_temps.Add(sensor.Index, sensor);
				}
			}

			if(cpu_temps.Count == 1)
			{
				device.Value = (double)(cpu_temps[0].Value ?? 0);
				device.Error = cpu_temps[0].Value != null ? ErrorCode.None : ErrorCode.SensorFailure;
			}
			else if(cpu_temps.Count > 1)
			{
				if(hw_device.Identifier.ToString().Contains("intelcpu"))
				{
					foreach(var ct in cpu_temps)
					{
						if(ct.Value.Name.Contains("Package"))
						{
							device.Parameter["CpuTempMode"] = ct.Value.Index;
							break;
						}
					}
				}
				else
				{
					foreach(var ct in cpu_temps)
					{
						if(ct.Value.Name.Contains("Cores"))
						{
							device.Parameter["CpuTempMode"] = ct.Value.Index;
							break;
						}
					}
				}

				if(!device.Parameter.ContainsKey("CpuTempMode"))
				{
					device.Parameter["CpuTempMode"] = "Average";
				}

				// Null readings add nothing to the sum or the count. Example: 50, 60 and a null
				// give 110/2 = 55.
				if(device.Parameter["CpuTempMode"] == (TextObject)"Average")
				{
					double temp_sum = 0;
					double readings = 0;
					foreach(var ct in cpu_temps)
					{
						temp_sum += ct.Value.Value ?? 0;
						readings += ct.Value.Value != null ? 1 : 0;
					}

					if(readings > 0)
					{
						device.Value = (temp_sum / readings);
						device.Error = ErrorCode.None;
					}
					else
					{
						// With every reading null, Value keeps its previous number and only Error
						// changes.
						device.Error = ErrorCode.SensorFailure;
					}
				}
				else
				{
					int mode = (int)device.Parameter["CpuTempMode"];

					device.Value = (double)(cpu_temps[mode].Value ?? 0);
					device.Error = cpu_temps[mode].Value != null ? ErrorCode.None : ErrorCode.SensorFailure;
				}
			}
		}

		/// <summary>
		/// Derives the Udids of the CPU temperature and load entries from the node Udid and its
		/// Prefix. The first call creates both entries, registers them with null write-backs and
		/// adds them to TempMap; later calls refresh the existing ones. The load entry names the
		/// temperature entry as its Controller.
		/// </summary>
		private void UpdateCPU(IHardware hw_device, Model node)
		{
			string prefix = (string)node.Parameter["Prefix"];
			Guid cpu_load_udid = RandomGuid.NewGuid(node.Udid, prefix + " Load");
			Guid cpu_temp_udid = RandomGuid.NewGuid(node.Udid, prefix + " Avg Temp");

			Model device;
			if(all_devices.ContainsKey(cpu_temp_udid))
			{
				device = all_devices[cpu_temp_udid];
				updateCpuTemps(hw_device, device);
				TempMap.Update(device, (double)device.Value);
			}
			else
			{
				device = new Model() 
				{ 
					Name = prefix + " Avg Temp", 
					Parent = node.Udid,
					Type = ModelType.Attached,
					Udid = cpu_temp_udid,
					Parameter = new ParameterList()
					{
						{ "DeviceType", (int)(Usb.Node.DeviceType.Temperature) },
						{ "Group", "CPU" }
					} 
				};

				updateCpuTemps(hw_device, device);

				managed_devices[device.Udid] = null;
				all_devices[device.Udid] = device;
				
				TempMap.Add(device);
			}


			Model activity;
			if(all_devices.ContainsKey(cpu_load_udid))
			{
				activity = all_devices[cpu_load_udid];
				updateCpuLoads(hw_device, activity);
				TempMap.Update(activity, (double)activity.Value);
			}
			else
			{
				activity = new Model() 
				{ 
					Name = prefix + " Activity", 
					Parent = node.Udid,
					Udid = cpu_load_udid,
					Type = ModelType.Attached,
					Parameter = new ParameterList()
					{
						{ "DeviceType", (int)Usb.Node.DeviceType.Load },
						{ "Group", "CPU" },
						{ "Controller", cpu_temp_udid }
					} 
				};

				updateCpuLoads(hw_device, activity);
				managed_devices[activity.Udid] = null;
				all_devices[activity.Udid] = activity;
				TempMap.Add(activity);
			}
		}

		/// <summary>
		/// One visitor serves both PopulateSensors, which fills its maps, and the update loop,
		/// which reads them each pass.
		/// </summary>
		public UpdateVisitor updateVisitor = new UpdateVisitor();

		/// <summary>
		/// Recurses into sub-hardware with the same node first, so a sub-device's sensors attach to
		/// the parent node. Only temperature and fan sensors become entries; each sensor's Udid
		/// derives from the node Udid and the sensor Identifier.
		/// </summary>
		private void PopulateSensors(string parent_name, IHardware hw_device, Model node)
		{
			hw_device.Update();
			foreach (IHardware subHardware in hw_device.SubHardware)
			{
				PopulateSensors(parent_name, subHardware, node);
			}

			string prefix = (string)node.Parameter["Prefix"];

			// Identifiers begin with '/', so "/nvidiagpu/0" splits into "", "nvidiagpu", "0", and
			// path[1] names the hardware kind.
			string[] path = hw_device.Identifier.ToString().Split('/');

			bool is_gpu = path[1] == "atigpu" || path[1] == "nvidiagpu";
			bool is_disk = path[1] == "hdd";

			foreach (ISensor child in hw_device.Sensors)
			{
				Action<Model> WriteBackAction = null;
				IControl control = null;
				Guid udid = RandomGuid.NewGuid(node.Udid, child.Identifier.ToString());

				string device_name;
				Usb.Node.DeviceType device_type;

				switch (child.SensorType)
				{
					// Example: prefix "Samsung Drive" and sensor "Temperature" give "Samsung Drive
					// ", trimmed further below.
					case SensorType.Temperature:
						device_name = prefix + " " + child.Name;
						device_name = device_name.Replace("GPU", ""); //these are redundant
						device_name = device_name.Replace("Temperature", "");
						device_name = device_name.Split('#')[0];
						device_type = Usb.Node.DeviceType.Temperature;
						break;
					case SensorType.Fan:
						{
							Model device_fan = null;
							IControl known_control = null;

							// Linear search of known fans by Udid. A match is republished as it
							// stands with the UpdateFanControl write-back, and no new entry is
							// built.
							foreach (KeyValuePair<Model, IControl> pair in known_fans)
							{
								if (pair.Key.Udid == udid)
								{
									device_fan = pair.Key;
									known_control = pair.Value;
									break;
								}
							}

							if (device_fan != null)
							{
								managed_devices[device_fan.Udid] = UpdateFanControl;
								all_devices[device_fan.Udid] = device_fan;

								updateVisitor.sensor_map[child] = device_fan;

								if (known_control != null)
								{
									//then this already has a value - it is virtual/external
									updateVisitor.control_map[device_fan.Udid] = known_control;
								}

								continue;
							}

							// Takes the first sensor with a control whose Index equals the fan
							// sensor's Index.
							foreach (ISensor sensor in hw_device.Sensors)
							{
								if (sensor.Control != null)
								{
									if (sensor.Index == child.Index)
									{
										control = sensor.Control;
										break;
									}
								}
							}

							// Non-GPU fans without a control are dropped. GPU fans are kept even
							// then, with no control to drive.
							if (control == null && !(is_gpu))
							{
								//then it's a generic OHM empty sensor where SoftwareControl is not available yet or never will be
								continue;
							}

							// Fan names are the prefix without "CPU", so several fans on one node
							// share a name.
							device_name = prefix;
							device_name = device_name.Replace("CPU", "");

							device_type = Usb.Node.DeviceType.FanTachometer;
						}
						break;
					default:

						continue;

				}
				// Each pass roughly halves a run of spaces (rounding up), so six passes bring any
				// run of up to 64 down to one.
				for (int i = 0; i < 6; i++)
				{
					device_name = device_name.Replace("  ", " ");
				}
				device_name = device_name.Trim();

				Model dev = new Model();
				dev.Name = device_name;
				dev.Parent = node.Udid;
				dev.Udid = udid;
				dev.Value = child.Value ?? 0;
				dev.Type = ModelType.Attached;

				dev.Parameter = new ParameterList()
				{
					{ "DeviceType", (int)device_type }
				};

				if (is_gpu)
				{
					dev.Parameter.Add("Group", "GPU");
				}
				else if (is_disk)
				{
					dev.Parameter.Add("Group", "HDD");
				}

				if (device_type == Usb.Node.DeviceType.Temperature)
				{
					TempMap.Add(dev);
				}
				else if (device_type == Usb.Node.DeviceType.FanTachometer)
				{
					// The duty starts at the control's current software value. Controllable fans
					// start in Pwm mode, so the first control step keeps that duty.
					dev.Parameter["TargetPwm"] = control == null ? 0d : (double)control.SoftwareValue;
					if (control != null)
					{
						updateVisitor.control_map[dev.Udid] = control;
					}
					if (control == null || control.ControlMode == ControlMode.Undefined)
					{
						// No control, or an undefined control mode, leaves the fan to firmware.
						dev.Parameter["Mode"] = (int)FanMode.Default;// is BIOS control
					}
					else
					{
						dev.Parameter["Mode"] = (int)FanMode.Pwm; // software control
					}

					// Until a Controller is set, curve modes read 0 °C and run at the curve's
					// lowest rpm.
					dev.Parameter["TargetRpm"] = 0.0d;

					dev.Parameter["CurveRpm"] = updateVisitor._defaultBalancedCurve.rpms;
					dev.Parameter["CurveTemp"] = updateVisitor._defaultBalancedCurve.temp;

					dev.Parameter["PinMode"] = "Unknown";
					dev.Parameter["Controller"] = Guid.Empty;
					dev.Parameter["MaxRpm"] = child.Max == null ? 0d : (double)child.Max.Value;
					dev.Parameter["Detected"] = dev.Value != 0d;

					WriteBackAction = UpdateFanControl;
				}

				// Temperatures get a null write-back; fans get UpdateFanControl so host changes
				// reach the control.
				managed_devices[dev.Udid] = WriteBackAction;
				all_devices[dev.Udid] = dev;
				updateVisitor.sensor_map[child] = dev;
			}
		}

		/// <summary>
		/// Host write-back: copies the host's entry onto the stored one found by Udid, then runs a
		/// control step on the stored one. The Udid must already be in all_devices.
		/// </summary>
		private void UpdateFanControl(Model update_dev)
		{
			Model dev = all_devices[update_dev.Udid];
			dev.Copy(update_dev);

			updateVisitor.UpdateFanControl(dev);
		}

		/// <summary>
		/// Called by Computer for each hardware item. RAM is skipped; every other item gets a node
		/// under bridge, with a trimmed, compressed report in "Info" when one exists. CPUs, GPUs
		/// and disks also get a Prefix and sensor entries, CPUs through UpdateCPU.
		/// </summary>
		private void HardwareAdded(IHardware hardware)
		{
			if (hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.RAM)
			{
				return;
			}

			string name = hardware.Name;
			if (hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.CPU)
			{
				// Example: "Xeon E31230" becomes "Xeon E3-1230", and "Processor" is removed.
				name = name.Replace("E3", "E3-");
				name = name.Replace("E5", "E5-");
				name = name.Replace("E7", "E7-");
				name = name.Replace("Processor", "");
			}
			if (hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.GpuAti || hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.GpuNvidia)
			{
				name = name.Replace("GPU", "");
			}

			Guid udid = RandomGuid.NewGuid(bridge.Udid, hardware.Identifier.ToString() + name);

			Model device = new Model() 
			{ 
				Name = name, 
				Parent = bridge.Udid, 
				Udid = udid, 
				Type = ModelType.Node, 
				Value = -1,
				Parameter = new ParameterList()
				{
			        { "Version", "" },
			        { "Channel", "" }
				}
			};

			string report = hardware.GetReport();

			// A mainboard with an empty report borrows the report of its first SuperIO
			// sub-hardware.
			if((report == null || report.Length == 0) && hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.Mainboard)
			{
				foreach (IHardware subHardware in hardware.SubHardware)
				{
					if (subHardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.SuperIO)
					{
						report = subHardware.GetReport();
						break;
					}
				}
			}

			if(report != null && report.Length > 0)
			{
				// Each marker cuts the report at its first occurrence, keeping only the text
				// before it.
				if(report.Contains("SMBIOS Table"))
				{
					report = report.Substring(0, report.IndexOf("SMBIOS Table"));
				}

				if(report.Contains("MSR Core"))
				{
					report = report.Substring(0, report.IndexOf("MSR Core"));
				}

				if(report.Contains("CPUID Return Values"))
				{
					report = report.Substring(0, report.IndexOf("CPUID Return Values"));
				}

				if(report.Contains("Environment Controller Registers"))
				{
					report = report.Substring(0, report.IndexOf("Environment Controller Registers"));
				}

				if(report.Contains("Thermal Settings"))
				{
					report = report.Substring(0, report.IndexOf("Thermal Settings"));
				}

				if(report.Contains("ID Description                        Raw Value"))
				{
					report = report.Substring(0, report.IndexOf("ID Description                        Raw Value"));
				}

				// In AMD display reports, sections split on blank lines from the fourth one on
				// that contain "isActive: 0" are dropped, and the rest are rejoined with blank
				// lines.
				if(report.Contains("AMD Display Library"))
				{
					var sections = report.Split(new string[]{"\r\n\r\n"}, StringSplitOptions.RemoveEmptyEntries).ToList();
					for(int i = 3; i < sections.Count; i++)
					{
						if(sections[i].Contains("isActive: 0"))
						{
							sections[i] = "";
						}
					}
					report = "";
					string separator = "";
					foreach(var str in sections)
					{
						if(str.Length > 0)
						{
							report += separator + str;
							separator = "\r\n\r\n";
						}
					}
				}

				report = report.Replace("\r\n\r\n\r\n", "\r\n\r\n");
				// Ten passes of trimming and halving double spaces.
				for (int i = 0; i < 10; i++)
				{
					report = report.Trim(new char[] { ' ', '\r', '\n' });
					report = report.Trim(new char[] { ' ', '\r', '\n' });
					report = report.Replace("  ", " ");
				}
					
				device.Parameter["Info"] = Dorvevik.SharedBackend.Compression.Compress(report);
			}

			// Registered before the type switch, so types that return in default still appear as a
			// node entry. They get no Prefix and no sensors.
			managed_devices[device.Udid] = null;
			all_devices[device.Udid] = device;

			string category_name = "";
			switch(hardware.HardwareType)
			{
				// The CPU category drops vendor words and "CPU" from the cleaned name.
				case HardwareType.CPU: 

					if(hardware.Identifier.ToString().Contains("intelcpu"))
					{
						category_name = name.Replace("Intel", "").Replace("Core", "");
					}
					else
					{
						category_name = name.Replace("AMD", "");
					}

					category_name = category_name.Replace("CPU", "");
					break;

				case HardwareType.GpuAti: 
					// The spaces after HD, GTX and GT and before Ti become U+00A0, which the
					// double-space collapse below does not touch.
					category_name = name.Replace("AMD", "").Replace("GPU", "").Replace("HD ", "HD\u00A0").Replace("Series", "");
					break;
				case HardwareType.GpuNvidia: 
					category_name = name.Replace("NVIDIA", "").Replace("GPU", "").Replace("GTX ", "GTX\u00A0").Replace("GT ", "GT\u00A0").Replace(" Ti", "\u00A0Ti");
					break;

				case HardwareType.HDD:
				{ 
					// The first brand substring matched in this order wins, and " Drive" is
					// appended; an unmatched name gives "Disk Drive".
					if(name.Contains("Corsair"))
					{
						category_name = "Corsair";
					}
					else if(name.Contains("OCZ"))
					{
						category_name = "OCZ";
					}
					else if(name.Contains("WDC"))
					{
						category_name = "Western Digital";
					}
					else if(name.Contains("Maxtor"))
					{
						category_name = "Maxtor";
					}
					else if(name.Contains("ST"))
					{
						category_name = "Seagate";
					}
					else if(name.Contains("Samsung"))
					{
						category_name = "Samsung";
					}
					else if(name.Contains("CT"))
					{
						category_name = "Crucial";
					}
					else if(name.Contains("Intel"))
					{
						category_name = "Intel";
					}
					else if(name.Contains("Kingston"))
					{
						category_name = "Kingston";
					}
					else if(name.Contains("Mushkin"))
					{
						category_name = "Mushkin";
					}
					else if(name.Contains("SanDisk"))
					{
						category_name = "SanDisk";
					}
					else if(name.Contains("Toshiba"))
					{
						category_name = "Toshiba";
					}
					else
					{
						category_name = "Disk";
					}
					category_name += " Drive";
				}
					break;

				default:
					return;
				
			}

			// Three passes collapse runs of up to eight spaces.
			category_name = category_name.Replace("  ", " ").Replace("  ", " ").Replace("  ", " ").Trim();
			
			device.Parameter["Prefix"] = category_name;

			hardware.Update();
			if (hardware.HardwareType == OpenHardwareMonitor.Hardware.HardwareType.CPU)
			{
				// Only the most recently added CPU is tracked; each loop pass refreshes it through
				// UpdateCPU.
				updateVisitor.updateCpu = UpdateCPU;
				updateVisitor.cpuNode = device;
				UpdateCPU(hardware, device);
				return;
			}

			PopulateSensors(name, hardware, device);
		}

		/// <summary>
		/// Reports whether a process named atkexComSvc is running and, if so, sleeps 3.5 s before
		/// returning true. Callers use it to hold off reading hardware.
		/// </summary>
		static bool FoundAsus()
		{
			// By name, so that a process ending meanwhile is passed over instead of throwing.
			bool asus_service_running = System.Diagnostics.Process.GetProcessesByName("atkexComSvc").Length > 0;

			if (asus_service_running)
			{
				Thread.Sleep(3500);
			}
			return asus_service_running;
        }

		/// <summary>
		/// Names the root entry after the first word of USERNAME, made possessive: a word ending in
		/// s gets "' " and any other word gets "'s ". Starts the background thread and returns
		/// managed_devices at once; it fills in as hardware is found.
		/// </summary>
		public Dictionary<Guid, Action<Model>> InitModule()
		{
			string first_name = Environment.GetEnvironmentVariable("USERNAME");
			first_name = first_name.Split(' ', '_', '.')[0];
			if(first_name.EndsWith("s"))
			{
				first_name = first_name + "' ";
			}
			else
			{
				first_name = first_name + "'s ";
			}

			this.known_fans = Config.Get<Dictionary<Model, IControl>>("OHM.KnownFans", new Dictionary<Model, IControl>());

			bridge = new Model() 
			{ 
				Name = first_name + "Computer", 
				Parent = System.Guid.Empty, 
				Udid = RandomGuid.NewGuid(System.Guid.Empty, "System((((") , 
				Type = ModelType.Root,
				Parameter = new ParameterList()
				{
			        { "Version", "" },
				}
			};

			managed_devices[bridge.Udid] = null;
			all_devices[bridge.Udid] = bridge;
			updateVisitor.bridge = bridge;

			Thread updateThread = new System.Threading.Thread(new System.Threading.ThreadStart(delegate()
			{
				// Waits while FoundAsus is true; each check itself sleeps 3.5 s.
				do
				{
				} while (FoundAsus());

				// Mainboard, CPU, RAM and GPU are enabled before Open, so HardwareAdded runs for
				// them. Disks are enabled only after a pause of about 1.5 s.
				computer = new Computer();
				computer.MainboardEnabled = true;
				computer.CPUEnabled = true;
				computer.RAMEnabled = true;
				computer.GPUEnabled = true;

				computer.HardwareAdded += HardwareAdded;

				computer.Open();

				RandomSleep.About(1500);

				computer.HDDEnabled = true;

				while (true)
				{
					RandomSleep.About(750);
					if(FoundAsus())
					{
						continue;
					}

					// Each pass visits the hardware, then pushes every entry. ToList takes a
					// snapshot, so entries added to all_devices during the pass do not disturb the
					// enumeration.
					computer.Accept(updateVisitor);
					foreach(Model dev in all_devices.Values.ToList())
					{
						if(dev.Type == ModelType.Attached)
						{
							// An attached entry without DeviceType throws, which ends the update
							// thread.
							if(!dev.Parameter.ContainsKey("DeviceType"))
							{
								throw new Exception("Devices must contain DeviceType!");
							}
						}
						this.Message.Update(dev);
						DumpUpdate(dev);
					}
					
					Config.Set("OHM.KnownFans", known_fans);
				}
			}));

			updateThread.Name = "Host Management Thread";
			updateThread.IsBackground = true;
			updateThread.Start();

			return managed_devices;
		}

		/// <summary>
		/// Logs one line per entry: the last five characters of its Udid, its name, and for
		/// attached entries the value with a unit chosen by DeviceType. Attached entries of other
		/// types log nothing; other entries log "Updated".
		/// </summary>
		private static void DumpUpdate(Model device)
		{
			if (device == null || device.Udid == null || device.Name == null)
			{
				return;
			}

			string udid = device.Udid.ToString();
			string name = "{ID-" + udid.Substring(udid.Length - 5) + "} " + device.Name + ", ";

			if (device.Type == ModelType.Attached)
			{ 
				if (device.Parameter.ContainsKey("DeviceType"))
				{
					switch ((int)device.Parameter["DeviceType"])
					{
						case (int)Usb.Node.DeviceType.Temperature: { ConsoleTrace.TraceInformation(name + ((double)device.Value).ToString("#0.0") + "°C"); return; }
						case (int)Usb.Node.DeviceType.FanTachometer: { ConsoleTrace.TraceInformation(name + ((double)device.Value).ToString("#0") + " rpm"); return; }
						case (int)Usb.Node.DeviceType.Load: { ConsoleTrace.TraceInformation(name + ((double)device.Value).ToString("#0.0") + "%"); return; }
					}
				}
			}
			else
			{
				ConsoleTrace.TraceInformation(name + " Updated");
			}
		}

		/// <summary>
		/// Returns the same dictionary instance InitModule returned.
		/// </summary>
		public Dictionary<Guid, Action<Model>> UpdateModule()
		{
			return managed_devices;
		}

		public void DisposeModule()
		{
		}

        #endregion

    }
}
