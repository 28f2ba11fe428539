// Stand-in for the OpenHardwareMonitor sensor library (namespace OpenHardwareMonitor.Hardware), which cannot be had.
// Written from its callers in DorvevikBackendOpenHardware/src/OpenHardware.cs only, with just the members called there.
// It offers one CPU: a total load sensor (Index 0) and one load sensor per core, read from /proc/stat, and one
// temperature sensor (Index 0) read from the thermal-zone folders (thermal_zoneN/temp, millidegrees; thermal_zoneN/type)
// under the folder named by the environment variable DORVEVIK_THERMAL_PATH (default /sys/class/thermal). It has no
// mainboard, GPU, disk or fan, so no control is ever offered. The sensor objects are made once and kept across passes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
	public enum HardwareType { Mainboard, SuperIO, CPU, RAM, GpuNvidia, GpuAti, HDD }

	public enum SensorType { Load, Temperature, Fan }

	public enum ControlMode { Undefined }

	public delegate void HardwareEventHandler(IHardware hardware);

	public interface IVisitor
	{
		void VisitComputer(IComputer computer);
		void VisitHardware(IHardware hardware);
		void VisitSensor(ISensor sensor);
		void VisitParameter(IParameter parameter);
	}

	public interface IElement
	{
		void Accept(IVisitor visitor);
		void Traverse(IVisitor visitor);
	}

	public interface IComputer : IElement
	{
	}

	public interface IParameter
	{
	}

	public interface IControl
	{
		ControlMode ControlMode { get; }
		float SoftwareValue { get; }
		void SetDefault();
		void SetSoftware(float value);
	}

	public interface IHardware : IElement
	{
		string Name { get; }
		Identifier Identifier { get; }
		HardwareType HardwareType { get; }
		IHardware[] SubHardware { get; }
		ISensor[] Sensors { get; }
		string GetReport();
		void Update();
	}

	public interface ISensor : IElement
	{
		IHardware Hardware { get; }
		SensorType SensorType { get; }
		Identifier Identifier { get; }
		string Name { get; }
		int Index { get; }
		float? Value { get; }
		float? Max { get; }
		IControl Control { get; }
	}

	/// <summary>A path such as "/intelcpu/0/load/1".</summary>
	public class Identifier
	{
		readonly string path;

		public Identifier(params string[] parts)
		{
			path = "/" + string.Join("/", parts);
		}

		public override string ToString()
		{
			return path;
		}
	}

	public class Computer : IComputer
	{
		readonly List<IHardware> hardware = new List<IHardware>();

		public bool MainboardEnabled { get; set; }
		public bool CPUEnabled { get; set; }
		public bool RAMEnabled { get; set; }
		public bool GPUEnabled { get; set; }
		public bool HDDEnabled { get; set; }

		public event HardwareEventHandler HardwareAdded;

		/// <summary>Finds the hardware and raises HardwareAdded for each, on the calling thread.</summary>
		public void Open()
		{
			if (CPUEnabled)
			{
				var cpu = new CpuHardware();
				hardware.Add(cpu);
				HardwareAdded?.Invoke(cpu);
			}
		}

		public void Accept(IVisitor visitor)
		{
			visitor.VisitComputer(this);
		}

		public void Traverse(IVisitor visitor)
		{
			foreach (IHardware h in hardware)
				h.Accept(visitor);
		}
	}

	class Sensor : ISensor
	{
		public IHardware Hardware { get; set; }
		public SensorType SensorType { get; set; }
		public Identifier Identifier { get; set; }
		public string Name { get; set; }
		public int Index { get; set; }
		public float? Value { get; set; }
		public float? Max { get { return null; } }
		public IControl Control { get { return null; } }

		public void Accept(IVisitor visitor)
		{
			visitor.VisitSensor(this);
		}

		public void Traverse(IVisitor visitor)
		{
		}
	}

	class CpuHardware : IHardware
	{
		readonly Sensor[] loads;
		readonly Sensor temperature;
		long[] lastBusy, lastTotal;

		public string Name { get; private set; }
		public Identifier Identifier { get; private set; }
		public HardwareType HardwareType { get { return HardwareType.CPU; } }
		public IHardware[] SubHardware { get { return new IHardware[0]; } }
		public ISensor[] Sensors { get; private set; }

		public CpuHardware()
		{
			string[] info = File.ReadAllLines("/proc/cpuinfo");
			string vendor = Field(info, "vendor_id") ?? "";
			Name = Field(info, "model name") ?? "CPU";
			string kind = vendor.Contains("Intel") ? "intelcpu" : "amdcpu";
			Identifier = new Identifier(kind, "0");

			// Line 0 of /proc/stat is the whole CPU ("CPU Total", Index 0), the next lines are the cores.
			int cores = StatLines().Count - 1;
			loads = new Sensor[cores + 1];
			for (int i = 0; i <= cores; i++)
			{
				loads[i] = new Sensor
				{
					Hardware = this, SensorType = SensorType.Load, Index = i,
					Name = i == 0 ? "CPU Total" : "CPU Core #" + i, Identifier = new Identifier(kind, "0", "load", i.ToString())
				};
			}
			temperature = new Sensor
			{
				Hardware = this, SensorType = SensorType.Temperature, Index = 0,
				Name = "CPU Package", Identifier = new Identifier(kind, "0", "temperature", "0")
			};
			// The library activates the per-core loads before "CPU Total", and lists sensors in that order.
			Sensors = loads.Skip(1).Concat(new ISensor[] { loads[0], temperature }).ToArray();
			lastBusy = new long[cores + 1];
			lastTotal = new long[cores + 1];
		}

		static string Field(string[] lines, string name)
		{
			string line = lines.FirstOrDefault(l => l.StartsWith(name));
			return line == null ? null : line.Substring(line.IndexOf(':') + 1).Trim();
		}

		static List<string[]> StatLines()
		{
			return File.ReadAllLines("/proc/stat").Where(l => l.StartsWith("cpu"))
				.Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToList();
		}

		/// <summary>Loads are the busy share of the time since the last pass (since boot on the first).</summary>
		public void Update()
		{
			List<string[]> lines = StatLines();
			for (int i = 0; i < loads.Length && i < lines.Count; i++)
			{
				long[] t = lines[i].Skip(1).Select(long.Parse).ToArray();
				long total = t.Sum();
				long busy = total - t[3] - (t.Length > 4 ? t[4] : 0);
				long dTotal = total - lastTotal[i];
				if (dTotal > 0)
					loads[i].Value = (float)(100.0 * (busy - lastBusy[i]) / dTotal);
				lastBusy[i] = busy;
				lastTotal[i] = total;
			}
			temperature.Value = ReadTemperature();
		}

		/// <summary>The first zone whose type names the CPU or package, else the first zone; null without zones.</summary>
		static float? ReadTemperature()
		{
			string folder = Environment.GetEnvironmentVariable("DORVEVIK_THERMAL_PATH") ?? "/sys/class/thermal";
			if (!Directory.Exists(folder))
				return null;
			string[] zones = Directory.GetDirectories(folder, "thermal_zone*").Where(z => File.Exists(Path.Combine(z, "temp")))
				.OrderBy(z => z, StringComparer.Ordinal).ToArray();
			if (zones.Length == 0)
				return null;
			string zone = zones.FirstOrDefault(z => IsCpuZone(z)) ?? zones[0];
			float milli;
			if (!float.TryParse(File.ReadAllText(Path.Combine(zone, "temp")).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out milli))
				return null;
			return milli / 1000f;
		}

		static bool IsCpuZone(string zone)
		{
			string type = Path.Combine(zone, "type");
			if (!File.Exists(type))
				return false;
			string text = File.ReadAllText(type).ToLowerInvariant();
			return text.Contains("cpu") || text.Contains("pkg");
		}

		public string GetReport()
		{
			return null;
		}

		public void Accept(IVisitor visitor)
		{
			visitor.VisitHardware(this);
		}

		public void Traverse(IVisitor visitor)
		{
			foreach (ISensor sensor in Sensors)
				sensor.Accept(visitor);
		}
	}
}
