/*
 * Tests the OpenHardware back-end plug-in: how it publishes a bridge, node and device tree over a
 * loopback MessageHandler and MessageClient pair, its fan curve, its PWM steering toward a target
 * rpm, and how GPU fans with and without a control are added and updated. Hardware readings come
 * from a temp thermal folder or from small IHardware, ISensor and IControl classes. Private
 * members of the plug-in are reached by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Dorvevik.Backend;
using Dorvevik.Shared;
using OpenHardwareMonitor.Hardware;
using Xunit;

namespace Dorvevik.Tests.OpenHardwareBackend
{
	public class OpenHardwareTests
	{
		[Fact]
		public void InitModulePublishesComputerCpuLoadAndTemperatureAsTheUiTree()
		{
			string thermal = Path.Combine(Path.GetTempPath(), "oh-thermal-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(thermal, "thermal_zone0"));
			// The test expects this 42500 to appear as 42.5 on the Avg Temp device.
			File.WriteAllText(Path.Combine(thermal, "thermal_zone0", "temp"), "42500\n");
			Environment.SetEnvironmentVariable("DORVEVIK_THERMAL_PATH", thermal);
			// USERNAME is set only when missing, so an existing value is kept.
			if (Environment.GetEnvironmentVariable("USERNAME") == null)
				Environment.SetEnvironmentVariable("USERNAME", "tester");

			// Port 0 lets the system pick a free port, which is freed again so MessageHandler can
			// bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			var received = new ConcurrentDictionary<Guid, Model>();
			using (var handler = new MessageHandler(m => { }, port))
			{
				var client = new MessageClient(m => received[m.Udid] = m, port);
				var plugin = new Dorvevik.Backend.OpenHardware();
				plugin.SetMessageHandler(handler);
				plugin.InitModule();

				Func<string, Model> find = end => received.Values.FirstOrDefault(m => m.Name.EndsWith(end));
				var clock = Stopwatch.StartNew();
				// Polls for up to 20 s until both named devices have arrived.
				while ((find("Activity") == null || find("Avg Temp") == null) && clock.Elapsed.TotalSeconds < 20)
					Thread.Sleep(100);

				// Single requires exactly one root model with an empty parent and exactly one
				// child under it.
				Model root = received.Values.Single(m => m.Parent == Guid.Empty);
				Model cpu = received.Values.Single(m => m.Parent == root.Udid);
				Model activity = find("Activity"), temp = find("Avg Temp");
				Assert.Equal(ModelType.Bridge, root.Type);
				Assert.Equal(ModelType.Node, cpu.Type);
				Assert.Equal(new[] { ModelType.Device, ModelType.Device }, new[] { activity.Type, temp.Type });
				Assert.Equal(new[] { cpu.Udid, cpu.Udid }, new[] { activity.Parent, temp.Parent });

				double[] loads = (double[])activity.Parameter["Loads"];
				Assert.Equal(Environment.ProcessorCount, loads.Length);
				// Each core load and the overall value must lie between 0 and 100.
				Assert.All(loads.Concat(new[] { (double)activity.Value }), l => Assert.InRange(l, 0, 100));
				Assert.Equal(42.5, (double)temp.Value, 3);

				// Fixed loads tell the total from the cores: each load sensor reads 10 + its Index ("CPU Total" is 0).
				var update = plugin.updateVisitor.updateCpu;
				plugin.updateVisitor.updateCpu = (hw, node) =>
				{
					foreach (ISensor s in hw.Sensors.Where(s => s.SensorType == SensorType.Load))
						s.GetType().GetProperty("Value").SetValue(s, (float?)(10 + s.Index));
					update(hw, node);
				};
				Dorvevik.Tests.Usb.UsbPluginTests.WaitFor(() => (double)find("Activity").Value == 10);
				// The expected core loads are built from the length seen before: 11, 12, and so
				// on.
				Assert.Equal(loads.Select((l, i) => 11.0 + i), (double[])find("Activity").Parameter["Loads"]);
				client.Stop();
			}
			// The temp folder is removed only after the handler has been disposed.
			Directory.Delete(thermal, true);
		}

		[Fact]
		public void CurveClampsBelowFirstAndAboveLastPointAndInterpolatesBetween()
		{
			var curve = new Dorvevik.Backend.OpenHardware.Curve(new[] { 900d, 1000d, 1100d, 1200d, 1300d }, new[] { 25d, 28d, 34d, 37d, 40d });
			Assert.Equal(900, curve.GetRpm(10));
			// 31 lies between 28 (1000 rpm) and 34 (1100 rpm): 1000 + (31 − 28) / (34 − 28) × 100
			// = 1050.
			Assert.Equal(1050, curve.GetRpm(31), 6);
			Assert.Equal(1300, curve.GetRpm(55));
		}

		class FakeControl : IControl
		{
			/// <summary>
			/// -1 marks that SetSoftware has not been called yet.
			/// </summary>
			public float Sent = -1;
			public bool Defaulted;
			public ControlMode ControlMode { get { return ControlMode.Undefined; } }
			public float SoftwareValue { get { return 0; } }
			public void SetDefault() { Defaulted = true; }
			public void SetSoftware(float value) { Sent = value; }
		}

		[Fact]
		public void RpmModeStepsPwmAtMostTwoOutsideTheDeadbandKeepsStepsUnderOneAndMaximumRunsFullDuty()
		{
			var visitor = new Dorvevik.Backend.OpenHardware.UpdateVisitor();
			var control = new FakeControl();
			var fan = new Model { Udid = Guid.NewGuid(), Value = 1000d, Parameter = new ParameterList() };
			visitor.control_map[fan.Udid] = control;
			fan.Parameter["Mode"] = (int)Dorvevik.Backend.OpenHardware.FanMode.Rpm;
			fan.Parameter["TargetPwm"] = 50d;
			// Ten seconds since the last update.
			fan.Parameter["LastUpdate"] = (double)(DateTime.Now.Ticks - 10 * TimeSpan.TicksPerSecond);

			fan.Parameter["TargetRpm"] = 1050d;
			visitor.UpdateFanControl(fan);
			// 1050 against a reading of 1000 is only 50 rpm short, inside the deadband, so the PWM
			// stays at 50.
			Assert.Equal(50, control.Sent);

			fan.Parameter["TargetRpm"] = 2000d;
			visitor.UpdateFanControl(fan);
			// 1000 rpm short, but the step is capped at 2, so 50 becomes 52 and is written back to
			// TargetPwm.
			Assert.Equal(52, control.Sent);
			Assert.Equal(52d, (double)fan.Parameter["TargetPwm"]);

			// 200 rpm short after 1 s is 2/3 of a point per step: two steps add up to more than one.
			fan.Parameter["TargetRpm"] = 1200d;
			for (int i = 0; i < 2; i++)
			{
				fan.Parameter["LastUpdate"] = (double)(DateTime.Now.Ticks - TimeSpan.TicksPerSecond);
				visitor.UpdateFanControl(fan);
			}
			// 53 after two calls: the two sub-point steps added up to one whole point on the
			// control.
			Assert.Equal(53, control.Sent);

			fan.Parameter["Mode"] = (int)Dorvevik.Backend.OpenHardware.FanMode.Maximum;
			visitor.UpdateFanControl(fan);
			Assert.Equal(100, control.Sent);
			// Maximum sends full duty without handing the fan back through SetDefault.
			Assert.False(control.Defaulted);
		}

		class FakeSensor : ISensor
		{
			public IHardware Hardware { get; set; }
			public SensorType SensorType { get; set; }
			public Identifier Identifier { get; set; }
			public string Name { get; set; }
			public int Index { get; set; }
			public float? Value { get; set; }
			public float? Max { get; set; }
			public IControl Control { get; set; }
			public void Accept(IVisitor visitor) { visitor.VisitSensor(this); }
			public void Traverse(IVisitor visitor) { }
		}

		class FakeGpu : IHardware
		{
			public string Name { get { return "NVIDIA GeForce GTX 970"; } }
			public Identifier Identifier { get { return new Identifier("nvidiagpu", "0"); } }
			public HardwareType HardwareType { get { return HardwareType.GpuNvidia; } }
			public IHardware[] SubHardware { get { return new IHardware[0]; } }
			public ISensor[] Sensors { get; set; }
			public string GetReport() { return null; }
			public void Update() { }
			public void Accept(IVisitor visitor) { visitor.VisitHardware(this); }
			public void Traverse(IVisitor visitor) { }
		}

		[Fact]
		public void GpuFanWithoutControlIsShownAndAKnownFanTakesTheHostsChanges()
		{
			var plugin = new Dorvevik.Backend.OpenHardware { bridge = new Model { Udid = Guid.NewGuid() } };
			// known_fans and HardwareAdded are private and reached by reflection; an empty
			// known_fans means no fan is known yet.
			var knownFans = typeof(Dorvevik.Backend.OpenHardware).GetField("known_fans", BindingFlags.NonPublic | BindingFlags.Instance);
			var hardwareAdded = typeof(Dorvevik.Backend.OpenHardware).GetMethod("HardwareAdded", BindingFlags.NonPublic | BindingFlags.Instance);
			knownFans.SetValue(plugin, new Dictionary<Model, IControl>());
			var gpu = new FakeGpu();
			var control = new FakeControl();
			var bare = new FakeSensor { Hardware = gpu, SensorType = SensorType.Fan, Identifier = new Identifier("nvidiagpu", "0", "fan", "0"), Index = 0, Value = 1200 };
			var driven = new FakeSensor { Hardware = gpu, SensorType = SensorType.Fan, Identifier = new Identifier("nvidiagpu", "0", "fan", "1"), Index = 1, Value = 900 };
			// A load sensor carrying the control, with Index 1 like the driven fan; the bare fan
			// at Index 0 has none.
			var duty = new FakeSensor { Hardware = gpu, SensorType = SensorType.Load, Identifier = new Identifier("nvidiagpu", "0", "control", "1"), Index = 1, Control = control };
			gpu.Sensors = new ISensor[] { bare, driven, duty };
			hardwareAdded.Invoke(plugin, new object[] { gpu });

			// The fan without a control shows its rpm, left to firmware.
			Model fan = plugin.updateVisitor.sensor_map[bare];
			Assert.Equal(1200d, (double)fan.Value);
			Assert.Equal((int)Dorvevik.Backend.OpenHardware.FanMode.Default, (int)fan.Parameter["Mode"]);
			bare.Value = 1300;
			// Visiting the sensor again copies its new reading into the same model.
			plugin.updateVisitor.VisitSensor(bare);
			Assert.Equal(1300d, (double)fan.Value);

			// Added again with the driven fan known from the stored config: the host's mode change reaches its control.
			Model known = plugin.updateVisitor.sensor_map[driven];
			// The driven fan's model is now mapped to the control before the hardware is added a
			// second time.
			knownFans.SetValue(plugin, new Dictionary<Model, IControl> { { known, control } });
			hardwareAdded.Invoke(plugin, new object[] { gpu });
			var update = new Model { Udid = known.Udid, Name = known.Name, Parent = known.Parent, Type = known.Type, Value = known.Value,
				Parameter = new ParameterList { { "Mode", (int)Dorvevik.Backend.OpenHardware.FanMode.Pwm }, { "TargetPwm", 70d } } };
			// UpdateModule returns handlers keyed by Udid. Sending Pwm mode with TargetPwm 70 is
			// expected to reach SetSoftware(70).
			plugin.UpdateModule()[known.Udid](update);
			Assert.Equal(70, control.Sent);
		}
	}
}
