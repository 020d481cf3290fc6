// Stand-in for the OpenHardwareMonitor library: the hardware items, read from this machine's /proc
// and /sys (through SysFs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace OpenHardwareMonitor.Hardware
{
	/// <summary>
	/// Named from the DMI board vendor and name where present.
	/// </summary>
	internal class Mainboard : HardwareBase
	{
		public Mainboard() : base((SysFs.Read(SysFs.Sys("class/dmi/id/board_vendor")) + " " + SysFs.Read(SysFs.Sys("class/dmi/id/board_name"))).Trim(), HardwareType.Mainboard)
		{
		}

		public override void Update()
		{
		}
	}

	/// <summary>
	/// An AMD or NVIDIA card; its "GPU Core" and "GPU Memory" clocks come from the current (*)
	/// line of pp_dpm_sclk and pp_dpm_mclk, where those files are present.
	/// </summary>
	internal class Gpu : HardwareBase
	{
		private readonly Dictionary<Sensor, string> m_Clocks = new Dictionary<Sensor, string>();

		public Gpu(SysFs.GpuCard i_Card) : base(i_Card.Name, i_Card.IsAmd ? HardwareType.GpuAti : HardwareType.GpuNvidia)
		{
			foreach (string[] clock in new[] { new[] { "GPU Core", "pp_dpm_sclk" }, new[] { "GPU Memory", "pp_dpm_mclk" } })
			{
				string path = Path.Combine(i_Card.Device, clock[1]);
				if (File.Exists(path))
				{
					m_Clocks.Add(AddSensor(clock[0], SensorType.Clock), path);
				}
			}

			Update();
		}

		public override void Update()
		{
			foreach (KeyValuePair<Sensor, string> clock in m_Clocks)
			{
				Match current = Regex.Match(File.ReadAllText(clock.Value), @"(\d+)\s*Mhz\s*\*", RegexOptions.IgnoreCase);
				clock.Key.Value = current.Success ? float.Parse(current.Groups[1].Value) : (float?)null;
			}
		}
	}
}

namespace OpenHardwareMonitor.Hardware.CPU
{
	public class CPUID
	{
		public CPUID(string i_BrandString)
		{
			BrandString = i_BrandString;
		}

		public string BrandString { get; }
	}

	/// <summary>
	/// Load per core and in total from /proc/stat deltas; clocks from "cpu MHz" in /proc/cpuinfo
	/// where present.
	/// </summary>
	public class GenericCPU : HardwareBase
	{
		public readonly CPUID[][] cpuid;
		public readonly int coreCount;
		private readonly Sensor[] m_Loads;
		private readonly Sensor[] m_Clocks;
		private long[][] m_LastTimes;

		public GenericCPU() : base(SysFs.CpuInfo("model name").FirstOrDefault(), HardwareType.CPU)
		{
			cpuid = new[] { new[] { new CPUID(Name) } };
			coreCount = Environment.ProcessorCount;
			m_Loads = ReadTimes().Select((x, i) => AddSensor(i == 0 ? "CPU Total" : "CPU Core #" + i, SensorType.Load)).ToArray();
			m_Clocks = SysFs.CpuInfo("cpu MHz").Select((x, i) => AddSensor("CPU Core #" + (i + 1), SensorType.Clock)).ToArray();
			m_LastTimes = new long[m_Loads.Length][];
			Update();
		}

		public override void Update()
		{
			long[][] times = ReadTimes();
			for (int i = 0; i < m_Loads.Length && i < times.Length; i++)
			{
				// user nice system idle iowait irq softirq steal: idle and iowait are idle time
				long total = times[i].Take(8).Sum() - (m_LastTimes[i]?.Take(8).Sum() ?? 0);
				long idle = times[i][3] + times[i][4] - (m_LastTimes[i] == null ? 0 : m_LastTimes[i][3] + m_LastTimes[i][4]);
				if (total > 0)
				{
					m_Loads[i].Value = 100f * (total - idle) / total;
				}
			}

			m_LastTimes = times;
			string[] clocks = SysFs.CpuInfo("cpu MHz");
			for (int i = 0; i < m_Clocks.Length && i < clocks.Length; i++)
			{
				m_Clocks[i].Value = float.Parse(clocks[i], System.Globalization.CultureInfo.InvariantCulture);
			}
		}

		private static long[][] ReadTimes()
		{
			return File.ReadAllLines("/proc/stat")
				.Where(x => x.StartsWith("cpu"))
				.Select(x => x.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(long.Parse).Concat(new long[8]).ToArray())
				.ToArray();
		}
	}
}

namespace OpenHardwareMonitor.Hardware.RAM
{
	/// <summary>
	/// Used and available memory in GB, and the load, from /proc/meminfo.
	/// </summary>
	public class GenericRAM : HardwareBase
	{
		public readonly Sensor availableMemory;
		public readonly Sensor usedMemory;
		private readonly Sensor m_Load;

		public GenericRAM() : base("Generic Memory", HardwareType.RAM)
		{
			m_Load = AddSensor("Memory", SensorType.Load);
			usedMemory = AddSensor("Used Memory", SensorType.Data);
			availableMemory = AddSensor("Available Memory", SensorType.Data);
			Update();
		}

		public override void Update()
		{
			Dictionary<string, float> memInfo = File.ReadAllLines("/proc/meminfo")
				.Select(x => x.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries))
				.ToDictionary(x => x[0], x => float.Parse(x[1]));
			float total = memInfo["MemTotal"];
			float available = memInfo["MemAvailable"];
			usedMemory.Value = (total - available) / (1024 * 1024);
			availableMemory.Value = available / (1024 * 1024);
			m_Load.Value = 100 * (total - available) / total;
		}
	}
}

namespace OpenHardwareMonitor.Hardware.HDD
{
	/// <summary>
	/// One fixed, ready drive; its used space as a load.
	/// </summary>
	public class AbstractHarddrive : HardwareBase
	{
		public readonly DriveInfo[] driveInfos;
		private readonly Sensor m_UsedSpace;

		public AbstractHarddrive(DriveInfo i_Drive) : base(i_Drive.Name, HardwareType.HDD)
		{
			driveInfos = new[] { i_Drive };
			m_UsedSpace = AddSensor("Used Space", SensorType.Load);
			Update();
		}

		public override void Update()
		{
			m_UsedSpace.Value = 100 - 100f * driveInfos[0].TotalFreeSpace / driveInfos[0].TotalSize;
		}
	}
}
