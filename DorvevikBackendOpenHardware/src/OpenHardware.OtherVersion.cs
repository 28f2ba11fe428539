/*
 * Builds a tree of hardware models (computer, devices, temperature, fan and load sensors) from
 * OpenHardwareMonitor and keeps it updated on a background thread. InitModule creates the root
 * model and starts the thread; each HardwareAdded event adds a device model and calls
 * PopulateSensors to add its sensors. PopulateSensors fills the visitor's sensor and control maps.
 * Each update pass, UpdateVisitor copies sensor readings into those models and drives fan duty.
 * The pass then sends changed models to the message handler. The same managed_devices dictionary
 * is returned to the host, mapping each model's Udid to the callback that applies UI edits, or to
 * null when the model takes none.
 */
using Dorvevik.Shared;
using System.Collections.Generic;
using System.Linq;
using SC = Dorvevik.Config;
using System;
using Dorvevik.SharedBackend;
using OpenHardwareMonitor.Hardware;
using Usb;
using System.Threading;
using Usb.Node;

namespace Dorvevik.Backend {
	public class OpenHardware : IPlugin {
		public Shared.MessageHandler Message { get; set; }

		private Computer computer;
		public Shared.Model bridge;

		/// <summary>
		/// Maps every published model Udid to the callback run on UI edits; only fans get one
		/// (UpdateFanControl), all others hold null.
		/// </summary>
		private Dictionary<Guid, Action<Shared.Model>> managed_devices = new Dictionary<Guid, Action<Shared.Model>>();
		/// <summary>
		/// Every model this plugin has created, keyed by Udid; the update loop walks it to decide
		/// what to send.
		/// </summary>
		private Dictionary<Guid, Shared.Model> all_devices = new Dictionary<Guid, Shared.Model>();

		/// <summary>
		/// Fan models paired with their controls, loaded from config at init and saved after every
		/// update pass; a fan whose Udid matches one of these reuses the stored model.
		/// </summary>
		private Dictionary<Shared.Model, IControl> known_fans;
		/// <summary>
		/// This one list object is handed to every CPU load model, so the Controller entry added
		/// later in PopulateSensors appears in all of them.
		/// </summary>
		private ParameterList cpu_device_parameters = new ParameterList() {
			{ "DeviceType", (int)DeviceType.LoadSensor },
			{ "Group", "CPU" }
		};

		public UpdateVisitor updateVisitor = new UpdateVisitor();
		public class UpdateVisitor : IVisitor {

			public Shared.Model bridge;

			/// <summary>
			/// The three preset curves share the same temperature points and differ only in RPM;
			/// GetRpm needs exactly these five ascending temperatures.
			/// </summary>
			public readonly Curve _defaultQuietCurve = new Curve(
				new double[] { 900.0, 1000.0, 1100.0, 1200.0, 1300.0 },
				new double[] { 25.0, 28.0, 34.0, 37.0, 40.0 }
			);
			public readonly Curve _defaultBalancedCurve = new Curve(
				new double[] { 1300.0, 1500.0, 1800.0, 1900.0, 2000.0 },
				new double[] { 25.0, 28.0, 34.0, 37.0, 40.0 }
			);
			public readonly Curve _defaultPerformanceCurve = new Curve(
			   new double[] { 1600.0, 1700.0, 2200.0, 2400.0, 2700.0 },
			   new double[] { 25.0, 28.0, 34.0, 37.0, 40.0 }
			);

			/// <summary>
			/// Filled by PopulateSensors and BuildCPUModel; VisitSensor ignores any sensor not in
			/// this map.
			/// </summary>
			public Dictionary<ISensor, Shared.Model> sensor_map = new Dictionary<ISensor, Shared.Model>();
			public Dictionary<Guid, IControl> control_map = new Dictionary<Guid, IControl>();

			/// <summary>
			/// Runs one step of fan control for a fan model: picks a curve from Mode, turns the
			/// controller's temperature into TargetRpm, nudges TargetPwm toward that RPM, then
			/// writes the duty to the control. Fans with no entry in control_map are left
			/// untouched.
			/// </summary>
			public void UpdateFanControl(Shared.Model dev) {
				if (control_map.ContainsKey(dev.Udid)) {
					var control = control_map[dev.Udid];

					// Mode holds the FanMode value as an int, so the enum's numbers must stay
					// fixed.
					FanMode mode = (FanMode)(int)dev.Parameter["Mode"];

					// With no LastUpdate stored, the elapsed time below is about zero, so the
					// first pass barely moves the duty.
					var last_update = dev.Parameter.ContainsKey("LastUpdate")
						? (double)dev.Parameter["LastUpdate"]
						: DateTime.Now.Ticks
					;

					Curve curve = null;
					switch(mode) {
						case FanMode.Balanced:
							curve = _defaultBalancedCurve;
							break;
						case FanMode.Performance:
							curve = _defaultPerformanceCurve;
							break;
						case FanMode.Quiet:
							curve = _defaultQuietCurve;
							break;
						case FanMode.Custom:
						case FanMode.Rpm:
						case FanMode.Pwm:
							break;
						case FanMode.Maximum:
							// Maximum drives the fan at full duty.
							control.SetSoftware(100);
							return;
						default:
							// Default and any unknown mode hand the fan back to its default
							// control and skip the software duty.
							control.SetDefault();
							return;
					}

					// Rpm mode keeps the TargetRpm set from outside, and Pwm mode skips the RPM
					// logic entirely.
					if (mode != FanMode.Rpm && mode != FanMode.Pwm) {
						if (curve == null) {
							// Custom mode builds its curve from the fan's own CurveRpm/CurveTemp,
							// which start as copies of the balanced preset.
							curve = new Curve((double[])dev.Parameter["CurveRpm"], (double[])dev.Parameter["CurveTemp"]);
						}

						double currentTemp = 0.0;

						// The fan's Controller Udid names the temperature model to follow; an
						// empty Guid or missing model leaves the temperature at 0, which yields
						// the curve's lowest RPM.
						if (dev.Parameter.ContainsKey("Controller")) {
							var ctrl_udid = (Guid)dev.Parameter["Controller"];
							if (ctrl_udid != Guid.Empty) {
								TempMap.SetDevice(dev.Udid, ctrl_udid);

								var temperature_device = TempMap.Get(ctrl_udid);
								if (temperature_device != null) {
									currentTemp = (double)temperature_device.Value;
								}
							}
						}

						dev.Parameter["TargetRpm"] = curve.GetRpm(currentTemp);
					}

					// Attempt to hit the RPM
					if (mode != FanMode.Pwm) {
						// Differences of 100 RPM or less leave the duty as is, so small jitter in
						// the reading does not move it.
						var diffRpm = (double)dev.Parameter["TargetRpm"] - (double)dev.Value;
						if (Math.Abs(diffRpm) > 100) {
							var rpmUnit = 300000.0;

							var pwm = (double)dev.Parameter["TargetPwm"];
							// The stored duty is clamped to 30..100 before stepping, so a starting
							// TargetPwm of 0 is treated as 30.
							if (pwm < 30) pwm = 30;
							else if (pwm > 100) pwm = 100;

							var now = (double)DateTime.Now.Ticks;
							// Ticks are 100 ns, so dividing by 10000 gives elapsed milliseconds:
							// 600 RPM short with 500 ms elapsed gives 600 / 300000 * 500 = +1.0
							// duty.
							var pwmDiff = diffRpm / rpmUnit * (now - last_update) / 10000.0;
							// Each step is capped at ±2 duty, however long the gap since the last
							// step.
							if (pwmDiff > 2.0) {
								pwmDiff = 2.0;
							}
							else if (pwmDiff < -2.0) {
								pwmDiff = -2.0;
							}

							var newPwm = pwm + pwmDiff;
							if (newPwm > 100.0) {
								newPwm = 100.0;
							}
							else if (newPwm < 30.0) {
								newPwm = 30.0;
							}
							
							dev.Parameter["LastUpdate"] = now;
							// The duty is stored with its fraction, so steps below 1 add up; it is
							// sent to the control as an int below.
							dev.Parameter["TargetPwm"] = newPwm;
						}
					}

					// Reached for Rpm, Pwm and curve modes; in Pwm mode TargetPwm goes to the
					// control exactly as set.
					control.SetSoftware((int)dev.Parameter["TargetPwm"]);
				}
			}

			public void VisitComputer(IComputer computer) {
				computer.Traverse(this);
			}

			/// <summary>
			/// Refreshes each hardware's readings before visiting its sub-hardware and sensors, so
			/// VisitSensor sees current values.
			/// </summary>
			public void VisitHardware(IHardware hardware) {
				hardware.Update();

				foreach (IHardware subHardware in hardware.SubHardware) {
					subHardware.Accept(this);
				}

				foreach (ISensor sensor in hardware.Sensors) {
					sensor.Accept(this);
				}
			}

			/// <summary>
			/// Copies one sensor reading into its mapped model and clears UpToDate when the value
			/// changed, which makes the update loop send it.
			/// </summary>
			public void VisitSensor(ISensor sensor) {
				if (sensor_map.ContainsKey(sensor)) {
					var device = sensor_map[sensor];

					if (device == null || device.Type != ModelType.Sensor) return;
						
					switch(sensor.SensorType) {
						case SensorType.Temperature: {
							var sensor_value = (double)(sensor.Value == null ? 0 : sensor.Value);
							var update_required = ((double)device.Value) != sensor_value;

							// A model still at 0 takes the reading as is; otherwise it moves
							// halfway toward it, e.g. 40 and a reading of 44 give 42.
							if ((double)device.Value == 0) {
								device.Value = sensor_value;
							} else if (update_required) {
								device.Value = ((((double)device.Value) + sensor_value) / 2.0);
							}
							
							// A temperature that stays 0 is flagged OutOfRange, and the flag clears
							// once it reads again.
							if ((double)device.Value == 0) {
								device.Error = ErrorCode.OutOfRange;
							} else {
								device.Error = ErrorCode.None;
							}

							if (update_required) {
								device.UpToDate = false;
							}
							break;
						}
						case SensorType.Fan: {
							// Fan control runs only when the RPM reading changes, so a steady
							// reading triggers no duty step.
							if (device.Value != (double)(sensor.Value == null ? 0 : sensor.Value)) {
								device.Value = (double)(sensor.Value == null ? 0 : sensor.Value);

								// Without a reported maximum, MaxRpm follows the current reading.
								device.Parameter["MaxRpm"] = sensor.Max == null ? (double)device.Value : (double)sensor.Max;
								device.Parameter["Detected"] = device.Value != 0;

								UpdateFanControl(device);
								device.UpToDate = false;
							}
							break;
						}
						case SensorType.Data: {
							// Data readings go into the CPU load array by sensor index; an index
							// past the array end, such as the last Data sensor, is ignored.
							var vals = (double[])device.Value;
							if (sensor.Index < vals.Length) {
								if (vals[sensor.Index] != (double)(sensor.Value == null ? 0 : sensor.Value)) {
									vals[sensor.Index] = (sensor.Value == null ? 0 : (float)sensor.Value);
									device.Value = vals;
									device.UpToDate = false;
								}
							}
							break;
						}
					}
				}
			}

			public void VisitParameter(IParameter parameter) { }
		}

		public void SetMessageHandler(MessageHandler Message) {
			this.Message = Message;
		}

		public void SetAppDataPath(string AppDataPath) {

		}

		/// <summary>
		/// Creates one load model for a CPU whose value is an array of its Data sensor readings;
		/// every Data sensor maps to this one model, so VisitSensor updates slots in place.
		/// </summary>
		private void BuildCPUModel(IHardware hw_device, Shared.Model node, string prefix) {
			var load = new Shared.Model {
				Name = prefix,
				Parent = node.Udid,
				Udid = RandomGuid.NewGuid(node.Udid, $"{prefix} Load"),
				Type = ModelType.Sensor,
				Parameter = cpu_device_parameters
			};

			var load_values = new List<double>();
			foreach (var sensor in hw_device.Sensors) {
				switch (sensor.SensorType) {
					case SensorType.Data: {
							load_values.Add((double)(sensor.Value == null ? 0 : sensor.Value));
							updateVisitor.sensor_map[sensor] = load;
							break;
						}
				}
			}
			// The last Data value is not stored, so the array has Count-1 slots. With no Data
			// sensors the array is empty.
			var loads = new double[Math.Max(load_values.Count - 1, 0)];
			for (var i = 0; i < load_values.Count - 1; i++) {
				loads[i] = load_values[i];
			}

			load.Value = loads;
			// Load models take no UI edits, so their callback is null.
			managed_devices[load.Udid] = null;
			all_devices[load.Udid] = load;
		}

		/// <summary>
		/// Adds temperature and fan models for one hardware item and its sub-hardware, recursing
		/// first. The sensor models hang under node, and their names are built from the parent
		/// name.
		/// </summary>
		private void PopulateSensors(string parent_name, IHardware hw_device, Shared.Model node) {
			hw_device.Update();
			foreach (var sub_hardware in hw_device.SubHardware) {
				PopulateSensors(parent_name, sub_hardware, node);
			}
		
			bool is_cpu = false;
			bool is_amd_cpu = false;
			bool is_gpu = false;
			bool is_hdd = false;

			var parsed_name = "";
			var hw_ident = hw_device.Identifier.ToString();
			var ident_parts = hw_ident.Split('/');
			// An identifier such as "/hdd/0" splits into "", "hdd" and "0", so the second part
			// picks the branch.
			switch (ident_parts[1]) {
				case "atigpu": {
					parsed_name = parent_name.Replace("AMD", "");
					// Replacing the space after a series prefix with a non-breaking space keeps it
					// together with the model number.
					parsed_name = parsed_name.Replace("HD ", "HD\u00A0");
					parsed_name = parsed_name.Replace("Series", "");
					is_gpu = true;
					break;
				}
				case "nvidiagpu": {
					parsed_name = parent_name.Replace("NVIDIA", "");
					parsed_name = parsed_name.Replace("GTX ", "GTX\u00A0");
					parsed_name = parsed_name.Replace("GT ", "GT\u00A0");
					parsed_name = parsed_name.Replace(" Ti", "\u00A0Ti");
					is_gpu = true;
					break;
				}
				case "amdcpu": {
					parsed_name = parent_name.Replace("AMD", "");
					BuildCPUModel(hw_device, node, parsed_name);
					is_cpu = true;
					break;
				}
				case "intelcpu": {
					parsed_name = parent_name.Replace("Intel", "");
					BuildCPUModel(hw_device, node, parsed_name);
					is_cpu = true;
					break;
				}
				// Drive labels come from the first matching substring in the order below, so a
				// name matching two entries gets the earlier label. A drive that matches none
				// returns at once and adds no sensors.
				case "hdd": {
					is_hdd = true;

					// Custom overrides
					if (hw_device.Name.Contains("Corsair")) {
						parsed_name = "Corsair";
					} else if (hw_device.Name.Contains("OCZ")) {
						parsed_name = "OCZ";
					} else if (hw_device.Name.Contains("WDC")) {
						parsed_name = "Western Digital";
					} else if (hw_device.Name.Contains("Maxtor")) {
						parsed_name = "Maxtor";
					} else if (hw_device.Name.Contains("ST")) {
						parsed_name = "Seagate";
					} else if (hw_device.Name.Contains("Samsung")) {
						parsed_name = "Samsung";
					} else if (hw_device.Name.Contains("CT")) {
						parsed_name = "Crucial";
					} else if (hw_device.Name.Contains("Intel")) {
						parsed_name = "Intel";
					} else if (hw_device.Name.Contains("Kingston")) {
						parsed_name = "Kingston";
					} else if (hw_device.Name.Contains("Mushkin")) {
						parsed_name = "Mushkin";
					} else if (hw_device.Name.Contains("SanDisk")) {
						parsed_name = "SanDisk";
					} else if (hw_device.Name.Contains("Toshiba")) {
						parsed_name = "Toshiba";
					} else {
						return;
					}
					parsed_name += " Drive";
					break;
				}
				default: {
					// Any other kind becomes its identifier part in upper case, e.g. "lpc" becomes
					// "LPC".
					parsed_name = ident_parts[1].ToUpper();
					break;
				}
			}

			foreach (var sensor in hw_device.Sensors) {
				Action<Shared.Model> OnDeviceUpdated = null;
				IControl control = null;
				// The sensor Udid is derived from the parent model's Udid and the sensor
				// identifier, and the known fans are matched on it.
				var udid = RandomGuid.NewGuid(node.Udid, sensor.Identifier.ToString());

				var name = "";
				var device_type = DeviceType.Unknown;

				switch (sensor.SensorType) {
					case SensorType.Temperature: {
						// On CPUs only the package or cores temperature is kept, so each CPU gives
						// one thermal model.
						if (
							(ident_parts[1] == "intelcpu" && !sensor.Name.Contains("CPU Package"))
							|| (ident_parts[1] == "amdcpu" && !sensor.Name.Contains("CPU Cores"))
						) {
							continue;
						}

						name = $"{parsed_name} {sensor.Name}";
						if(is_cpu) {
							name = name.Replace("CPU", "");
						}
						if (is_gpu) {
							name = name.Replace("GPU", "");
						}

						name = name.Replace("Temperature", "");
						name = name.Replace("Package", "");
						name = name.Replace("Core", "");

						// Text after '#' is dropped, so a name such as "X Core #1" keeps only the
						// part before the hash.
						name = name.Split('#')[0];
						device_type = DeviceType.ThermalSensor;
						break;
					}
					case SensorType.Fan: {
						Shared.Model fan_device = null;
						IControl known_control = null;

						// A fan already in known_fans reuses its stored model and control and
						// skips building a new model.
						foreach (var known_fan in known_fans) {
							if (known_fan.Key.Udid == udid) {
								fan_device = known_fan.Key;
								known_control = known_fan.Value;
								break;
							}
						}

						if(fan_device != null) {
							managed_devices[fan_device.Udid] = UpdateFanControl;
							all_devices[fan_device.Udid] = fan_device;

							updateVisitor.sensor_map[sensor] = fan_device;

							if(known_control != null) {
								updateVisitor.control_map[fan_device.Udid] = known_control;
							}
							continue;
						}

						// A fan's control is the sensor control with the same Index.
						foreach (var csensor in hw_device.Sensors) {
							if(csensor.Control != null) {
								if (csensor.Index == sensor.Index) {
									control = csensor.Control;
									break;
								}
							}
						}

						// A fan with no matching control is skipped, except on GPUs, where it is
						// kept even without one, with no control to drive.
						if(control == null && !is_gpu) {
							continue;
						}
							
						name = parsed_name;
						name = name.Replace("CPU", "");
						device_type = DeviceType.FanControl;
						break;
					}
					default: {
						// Don't log anything but temp and fan sensors yet
						continue;
					}
				}

				// Each pass halves runs of spaces, so four passes reduce a run of up to 16 spaces
				// to one.
				for (int i = 0; i < 4; i++) {
					name = name.Replace("  ", " ");
				}
				name = name.Trim();

				var device = new Shared.Model {
					Name = name,
					Parent = node.Udid,
					Udid = udid,
					Value = (double)(sensor.Value == null ? 0 : (float)sensor.Value),
					Type = ModelType.Sensor,
					Parameter = new ParameterList() {
						{ "DeviceType", (int)device_type }
					}
				};

				if (is_cpu) {
					device.Parameter.Add("Group", "CPU");
				} else if (is_gpu) {
					device.Parameter.Add("Group", "GPU");
				} else if (is_hdd) {
					device.Parameter.Add("Group", "HDD");
				}

				if (device_type == DeviceType.ThermalSensor) {
					TempMap.Add(device);

					// The first CPU temperature found becomes the Controller of every CPU load
					// model, through the shared parameter list.
					if (is_cpu && !cpu_device_parameters.ContainsKey("Controller")) {
						cpu_device_parameters["Controller"] = device.Udid;
					}
				} else if (device_type == DeviceType.FanControl) {
					// Start the duty at the control's current software value, or 0 when there is
					// no control.
					device.Parameter["TargetPwm"] = control == null ? 0.0 : (double)control.SoftwareValue;
					if(control != null) {
						updateVisitor.control_map[device.Udid] = control;
					}
					
					// No control or an undefined control mode starts the fan in Default, leaving
					// it under hardware control. Any other mode starts in Pwm with the duty read
					// from the control.
					if(control == null || control.ControlMode == ControlMode.Undefined) {
						device.Parameter["Mode"] = (int)FanMode.Default;
					} else {
						device.Parameter["Mode"] = (int)FanMode.Pwm;
					}

					device.Parameter["TargetRpm"] = 0.0;
					device.Parameter["CurveRpm"] = updateVisitor._defaultBalancedCurve.rpms;
					device.Parameter["CurveTemp"] = updateVisitor._defaultBalancedCurve.temp;

					device.Parameter["PinMode"] = "Unknown";
					device.Parameter["Controller"] = Guid.Empty;
					device.Parameter["MaxRpm"] = sensor.Max == null ? 0.0 : (float)sensor.Max;
					device.Parameter["Detected"] = device.Value != 0;

					OnDeviceUpdated = UpdateFanControl;
				}

				// Temperature models get a null callback; fans get UpdateFanControl.
				managed_devices[device.Udid] = OnDeviceUpdated;
				all_devices[device.Udid] = device;

				updateVisitor.sensor_map[sensor] = device;
			}
		}

		// Handle model updates from UI
		private void UpdateFanControl(Shared.Model update_dev) {
			// Copies the UI's fields into the stored model, then runs a fan control step on it;
			// the Udid must already be in all_devices.
			var device = all_devices[update_dev.Udid];

			device.Copy(update_dev);

			updateVisitor.UpdateFanControl(device);
		}

		/// <summary>
		/// Adds a model for each new hardware item except RAM. It attaches a trimmed, compressed
		/// report as Info, then adds sensors for CPU, GPU and drive hardware.
		/// </summary>
		private void HardwareAdded(IHardware hardware) {

			if (hardware.HardwareType == HardwareType.RAM) return;

			var name = hardware.Name;

			if (hardware.HardwareType == HardwareType.CPU) {
				name = name.Replace("E3", "E3-");
				name = name.Replace("E5", "E5-");
				name = name.Replace("E7", "E7-");
				name = name.Replace("Processor", "");
			}

			if (hardware.HardwareType == HardwareType.GpuNvidia
			 || hardware.HardwareType == HardwareType.GpuAti) {
				name = name.Replace("GPU", "");
			}

			// The Udid comes from the root Udid plus identifier and cleaned name, so a renamed
			// item gets a different Udid.
			var udid = RandomGuid.NewGuid(bridge.Udid, $"{hardware.Identifier}{name}");
			var device = new Shared.Model {
				Name = name,
				Parent = bridge.Udid,
				Udid = udid,
				Type = ModelType.Computer,
				Value = -1,
				Parameter = new ParameterList() {
					{ "Version", "" },
					{ "Channel", "" }
				}
			};

			// A mainboard with an empty report falls back to the report of its first SuperIO
			// sub-hardware.
			var report_data = hardware.GetReport();
			if (report_data == null || report_data.Length == 0) {
				if (hardware.HardwareType == HardwareType.Mainboard) {
					foreach (var sub_hardware in hardware.SubHardware) {
						if (sub_hardware.HardwareType == HardwareType.SuperIO) {
							report_data = sub_hardware.GetReport();
							break;
						}
					}
				}
			}

			// Each marker, when present, cuts off everything from that marker on, so the report
			// ends before the earliest marker found.
			if (report_data != null && report_data.Length > 0) {
				if (report_data.Contains("SMBIOS Table")) {
					report_data = report_data.Substring(0, report_data.IndexOf("SMBIOS Table"));
				}
				if (report_data.Contains("MSR Core")) {
					report_data = report_data.Substring(0, report_data.IndexOf("MSR Core"));
				}
				if (report_data.Contains("CPUID Return Values")) {
					report_data = report_data.Substring(0, report_data.IndexOf("CPUID Return Values"));
				}
				if (report_data.Contains("Environment Controller Registers")) {
					report_data = report_data.Substring(0, report_data.IndexOf("Environment Controller Registers"));
				}
				if (report_data.Contains("Thermal Settings")) {
					report_data = report_data.Substring(0, report_data.IndexOf("Thermal Settings"));
				}
				if (report_data.Contains("ID Description                        Raw Value")) {
					report_data = report_data.Substring(0, report_data.IndexOf("ID Description                        Raw Value"));
				}
				if (report_data.Contains("AMD Display Library")) {
					// Splits the display library report into blank-line-separated sections. From
					// the fourth section on, inactive ones are blanked, and the rest are joined
					// back with the same separator.
					var sections = report_data.Split(new string[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();
					for (int i = 3; i < sections.Count; i++) {
						if (sections[i].Contains("isActive: 0")) {
							sections[i] = "";
						}
					}

					report_data = "";
					var delim = "";
					foreach (var sect in sections) {
						if (sect.Length > 0) {
							report_data += delim + sect;
							delim = "\r\n\r\n";
						}
					}
				}

				// Collapse space if not needed
				report_data = report_data.Replace("\r\n\r\n\r\n", "\r\n\r\n");
				// Trim extra lines
				for (int i = 0; i < 10; i++) {
					// Ten passes of trimming and space halving shrink runs of up to 1024 spaces to
					// one and strip leading and trailing blank lines.
					report_data = report_data.Trim(' ', '\r', '\n');
					report_data = report_data.Trim(' ', '\r', '\n');
					report_data = report_data.Replace("  ", " ");
				}

				device.Parameter["Info"] = Compression.Compress(report_data);
			}

			managed_devices[device.Udid] = null;
			all_devices[device.Udid] = device;

			// Only these hardware kinds get sensor models; mainboard and others appear as bare
			// devices.
			switch (hardware.HardwareType) {
				case HardwareType.CPU:
				case HardwareType.GpuAti:
				case HardwareType.GpuNvidia:
				case HardwareType.HDD: {
						hardware.Update();
						PopulateSensors(name, hardware, device);
						break;
					}
			}
		}

		/// <summary>
		/// Creates the root model, registers it, starts the update thread and returns
		/// managed_devices at once; the thread keeps adding to that same dictionary afterwards.
		/// </summary>
		public Dictionary<Guid, Action<Shared.Model>> InitModule() {
			// Takes the user name's first token before a space, underscore or dot and makes it
			// possessive: "abc_def" gives "abc's ", and a name ending in s gets only an
			// apostrophe.
			string user = Environment.GetEnvironmentVariable("USERNAME");
			user = user.Split(new char[] { ' ', '_', '.' })[0];
			if (user.EndsWith("s")) {
				user += "' ";
			} else {
				user += "'s ";
			}
			known_fans = SC.Get<Dictionary<Shared.Model, IControl>>("OHM.KnownFans", new Dictionary<Shared.Model, IControl>());
			
			bridge = new Shared.Model {
				Name = user + "Computer",
				Parent = Guid.Empty,
				Udid = RandomGuid.NewGuid(Guid.Empty, "System(((("),
				Type = ModelType.Unknown,
				Parameter = new ParameterList() { { "Version", "" } }
			};

			managed_devices[bridge.Udid] = null;
			all_devices[bridge.Udid] = bridge;

			// The visitor keeps the same root model object as the plugin.
			updateVisitor.bridge = bridge;

			Thread update_thread = new Thread(new ThreadStart(() => {
				computer = new Computer();
				computer.MainboardEnabled = true;
				computer.CPUEnabled = true;
				computer.RAMEnabled = true;
				computer.GPUEnabled = true;
				computer.HardwareAdded += HardwareAdded;
				// Open raises HardwareAdded for each item found, which builds the model tree
				// before the loop starts.
				computer.Open();

				RandomSleep.About(1500);
				// Drives are enabled about 1.5 s after the rest, so their HardwareAdded events
				// come later.
				computer.HDDEnabled = true;

				while (true) {
					RandomSleep.About(750);
					computer.Accept(updateVisitor);

					// Iterates a copy, so models added during the pass do not disturb the
					// enumeration. A changed model is sent on the pass where the visitor cleared
					// its flag. An unchanged model alternates, being skipped on one pass and sent
					// on the next.
					foreach (var device in all_devices.Values.ToList()) {
						if (device.UpToDate) {
							device.UpToDate = false;
							continue;
						}

						device.UpToDate = true;

						Message.Update(device);
						DumpUpdate(device);
					}

					SC.Set("OHM.KnownFans", known_fans);
				}
			}));

			update_thread.Name = "Host Management Thread";
			update_thread.IsBackground = true;
			update_thread.Start();

			return managed_devices;
		}

		private static void DumpUpdate(Shared.Model device) {
			if (device == null || device.Name == null) {
				return;
			}

			var udid = device.Udid.ToString();
			// Log lines start with the last five characters of the Udid and the name. A
			// temperature of 42.35 shows as "42.4°C" and a fan at 1234.6 as "1235 rpm". Load
			// models log nothing.
			var line_prefix = "{ID-" + udid.Substring(udid.Length - 5) + "} " + device.Name + ", ";
			if(device.Type == ModelType.Sensor) {
				if (!device.Parameter.ContainsKey("DeviceType")) {
					return;
				}

				if((int)device.Parameter["DeviceType"] == (int)DeviceType.ThermalSensor) {
					ConsoleTrace.TraceInformation(line_prefix + ((double)device.Value).ToString("#0.0") + "°C");
					return;
				}
				if ((int)device.Parameter["DeviceType"] == (int)DeviceType.FanControl) {
					ConsoleTrace.TraceInformation(line_prefix + ((double)device.Value).ToString("#0") + " rpm");
					return;
				}
			} else {
				ConsoleTrace.TraceInformation(line_prefix + " Updated");
			}
		}

		/// <summary>
		/// Returns the same live dictionary as InitModule.
		/// </summary>
		public Dictionary<Guid, Action<Shared.Model>> UpdateModule() {
			return managed_devices;
		}

		public void DisposeModule() {

		}

		/// <summary>
		/// Piecewise-linear map from temperature to RPM over five points; both arrays must have at
		/// least five entries with ascending temperatures.
		/// </summary>
		public class Curve {
			public readonly double[] rpms;
			public readonly double[] temp;

			public Curve(double[] rpms, double[] temp) {
				this.rpms = rpms;
				this.temp = temp;
			}

			public double GetRpm(double _temp) {
				int i = 0;

				// Below the first point the first RPM is returned, and from the last point up the
				// last RPM.
				if (_temp <= this.temp[0]) {
					return this.rpms[0];
				}

				if (_temp < this.temp[1]) {
					i = 0;
				} else if (_temp < this.temp[2]) {
					i = 1;
				} else if (_temp < this.temp[3]) {
					i = 2;
				} else if (_temp < this.temp[4]) {
					i = 3;
				} else {
					return this.rpms[4];
				}

				// Interpolates within the segment: the balanced curve at 31 °C uses 28..34, giving
				// (31 - 28) / 6 * (1800 - 1500) + 1500 = 1650.
				return (_temp - this.temp[i]) / (this.temp[i + 1] - this.temp[i]) * (this.rpms[i + 1] - this.rpms[i]) + this.rpms[i];
			}
		}
		/// <summary>
		/// Stored as int in the Mode parameter. Maximum sets full duty, Default and unknown values
		/// hand the fan back to its default control, and the rest run UpdateFanControl's RPM logic.
		/// </summary>
		public enum FanMode {
			Quiet = 0,
			Balanced = 1,
			Performance = 2,
			Custom = 3,
			Rpm = 4,
			Pwm = 5,
			Maximum = 6,
			Default = 7,
		}
	}
}
