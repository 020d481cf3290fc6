// Stand-in for System.Management (WMI), which Mono has only as a library that throws
// NotImplementedException: the query forms and classes that LorreTo uses, read from this machine's
// /proc and /sys (through SysFs).
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class PropertyData
	{
		internal PropertyData(object i_Value)
		{
			Value = i_Value;
		}

		public object Value { get; }
	}

	public class ManagementBaseObject : IDisposable
	{
		internal ManagementBaseObject(Dictionary<string, object> i_Properties)
		{
			Properties = i_Properties.ToDictionary(x => x.Key, x => new PropertyData(x.Value), StringComparer.OrdinalIgnoreCase);
		}

		public Dictionary<string, PropertyData> Properties { get; }

		public object this[string i_Name] => Properties[i_Name].Value;

		public void Dispose()
		{
		}
	}

	public class ManagementObject : ManagementBaseObject
	{
		internal ManagementObject(Dictionary<string, object> i_Properties) : base(i_Properties)
		{
		}
	}

	public class ManagementObjectCollection : IEnumerable, IDisposable
	{
		private readonly List<ManagementObject> m_Objects;

		internal ManagementObjectCollection(IEnumerable<Dictionary<string, object>> i_Instances)
		{
			m_Objects = i_Instances.Select(x => new ManagementObject(x)).ToList();
		}

		public int Count => m_Objects.Count;

		public IEnumerator GetEnumerator() => m_Objects.GetEnumerator();

		public void Dispose()
		{
		}
	}

	public class ManagementClass : IDisposable
	{
		private readonly string m_ClassName;

		public ManagementClass(string i_ClassName)
		{
			m_ClassName = i_ClassName;
		}

		public ManagementObjectCollection GetInstances() => new ManagementObjectCollection(Win32Classes.Instances(m_ClassName));

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Runs "SELECT props FROM class [WHERE Name LIKE '...']", with \\ and \' escapes in the
	/// pattern; LIKE matches without regard to case, % standing for any text and _ for one
	/// character.
	/// </summary>
	public class ManagementObjectSearcher : IDisposable
	{
		private readonly string m_Query;

		public ManagementObjectSearcher(string i_Query)
		{
			m_Query = i_Query;
		}

		public ManagementObjectCollection Get()
		{
			Match query = Regex.Match(m_Query, @"^\s*select\s+.+?\s+from\s+(\w+)(?:\s+where\s+Name\s+like\s+'((?:\\.|[^'\\])*)')?\s*$", RegexOptions.IgnoreCase);
			if (!query.Success)
			{
				throw new ArgumentException("Invalid query: " + m_Query);
			}

			IEnumerable<Dictionary<string, object>> instances = Win32Classes.Instances(query.Groups[1].Value);
			if (query.Groups[2].Success)
			{
				string pattern = Regex.Replace(query.Groups[2].Value, @"\\(.)", "$1");
				Regex like = new Regex("^" + string.Join(".*", pattern.Split('%').Select(x => Regex.Escape(x).Replace("_", "."))) + "$",
					RegexOptions.IgnoreCase | RegexOptions.Singleline);
				instances = instances.Where(x => like.IsMatch(x["Name"]?.ToString() ?? ""));
			}

			return new ManagementObjectCollection(instances);
		}

		public void Dispose()
		{
		}
	}

	internal static class Win32Classes
	{
		public static IEnumerable<Dictionary<string, object>> Instances(string i_ClassName)
		{
			switch (i_ClassName.ToLowerInvariant())
			{
				case "win32_perfrawdata_perfproc_process":
					return Processes();
				case "win32_processor":
					return Processors();
				case "win32_videocontroller":
					return SysFs.Gpus().Select(x => new Dictionary<string, object>
					{
						{ "Name", x.Name },
						{ "AdapterRAM", ReadNumber(Path.Combine(x.Device, "mem_info_vram_total")) is long ram ? (object)(uint)Math.Min(ram, uint.MaxValue) : null }
					});
				case "win32_physicalmemory":
					return SysFs.SubFolders(SysFs.Sys("firmware/dmi/entries"), "17-*").Select(x => new Dictionary<string, object>());
				case "win32_battery":
					return Batteries();
				default:
					throw new ArgumentException("Invalid class: " + i_ClassName);
			}
		}

		private static long? ReadNumber(string i_Path)
		{
			return long.TryParse(SysFs.Read(i_Path), out long number) ? number : (long?)null;
		}

		/// <summary>
		/// PercentProcessorTime is the process's user and system time, and TimeStamp_Sys100NS the
		/// time of the query, both in 100 ns units; WorkingSetPrivate is its anonymous resident memory.
		/// </summary>
		private static IEnumerable<Dictionary<string, object>> Processes()
		{
			ulong timeStamp = (ulong)DateTime.UtcNow.ToFileTimeUtc();
			List<Dictionary<string, object>> processes = new List<Dictionary<string, object>>();
			foreach (string folder in Directory.GetDirectories("/proc").Where(x => Path.GetFileName(x).All(char.IsDigit)))
			{
				try
				{
					string stat = File.ReadAllText(folder + "/stat");
					string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
					Match rssAnon = Regex.Match(File.ReadAllText(folder + "/status"), @"RssAnon:\s*(\d+)");
					processes.Add(new Dictionary<string, object>
					{
						{ "IDProcess", uint.Parse(Path.GetFileName(folder)) },
						{ "Name", stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1) },
						{ "WorkingSetPrivate", rssAnon.Success ? ulong.Parse(rssAnon.Groups[1].Value) * 1024 : 0 },
						// utime and stime, in clock ticks of 10 ms
						{ "PercentProcessorTime", (ulong.Parse(fields[11]) + ulong.Parse(fields[12])) * 100000 },
						{ "TimeStamp_Sys100NS", timeStamp }
					});
				}
				catch (IOException)
				{
					// The process ended while it was read.
				}
			}

			return processes;
		}

		/// <summary>
		/// MaxClockSpeed in MHz from cpufreq's cpuinfo_max_freq, else the highest "cpu MHz".
		/// </summary>
		private static IEnumerable<Dictionary<string, object>> Processors()
		{
			long? maxFrequency = ReadNumber(SysFs.Sys("devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq")) / 1000;
			yield return new Dictionary<string, object>
			{
				{ "Name", SysFs.CpuInfo("model name").FirstOrDefault() },
				{ "MaxClockSpeed", (uint?)maxFrequency ?? (uint)SysFs.CpuInfo("cpu MHz").Select(x => double.Parse(x, Globalization.CultureInfo.InvariantCulture)).DefaultIfEmpty().Max() }
			};
		}

		/// <summary>
		/// Each power supply of type Battery. BatteryStatus follows Windows' codes (1 discharging,
		/// 2 on AC, 3 fully charged, 6 charging); EstimatedRunTime is in minutes while discharging,
		/// else Windows' value for an unknown time.
		/// </summary>
		private static IEnumerable<Dictionary<string, object>> Batteries()
		{
			foreach (string supply in SysFs.SubFolders(SysFs.Sys("class/power_supply"), "*").Where(x => SysFs.Read(x + "/type") == "Battery"))
			{
				string status = SysFs.Read(supply + "/status");
				long? energy = ReadNumber(supply + "/energy_now");
				long? power = ReadNumber(supply + "/power_now");
				yield return new Dictionary<string, object>
				{
					{ "Caption", Path.GetFileName(supply) },
					{ "BatteryStatus", (ushort)(status == "Discharging" ? 1 : status == "Full" ? 3 : status == "Charging" ? 6 : 2) },
					{ "EstimatedRunTime", status == "Discharging" && power > 0 ? (uint)((energy ?? 0) * 60 / power) : 71582788u },
					{ "EstimatedChargeRemaining", (ushort)(ReadNumber(supply + "/capacity") ?? 0) }
				};
			}
		}
	}
}
