// Part of the stand-ins for the OpenHardwareMonitor library and for WMI (stubs/), linked into both:
// reads this machine's /proc and /sys. STUB_SYSROOT (default empty) goes in front of each /sys path,
// so a made-up device tree can stand for a device this machine lacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class SysFs
{
	internal class GpuCard
	{
		public string Device;
		public bool IsAmd;
		public string Name;
	}

	public static string Sys(string i_Path)
	{
		return Environment.GetEnvironmentVariable("STUB_SYSROOT") + "/sys/" + i_Path;
	}

	/// <summary>
	/// The file's trimmed text, or null where there is no such file.
	/// </summary>
	public static string Read(string i_Path)
	{
		return File.Exists(i_Path) ? File.ReadAllText(i_Path).Trim() : null;
	}

	public static string[] SubFolders(string i_Path, string i_Pattern)
	{
		return Directory.Exists(i_Path) ? Directory.GetDirectories(i_Path, i_Pattern).OrderBy(x => x).ToArray() : new string[0];
	}

	/// <summary>
	/// The values of one key of /proc/cpuinfo, one for each processor that has it.
	/// </summary>
	public static string[] CpuInfo(string i_Key)
	{
		return File.ReadAllLines("/proc/cpuinfo")
			.Select(x => x.Split(new[] { ':' }, 2))
			.Where(x => x.Length == 2 && x[0].Trim() == i_Key)
			.Select(x => x[1].Trim())
			.ToArray();
	}

	/// <summary>
	/// The AMD (vendor 0x1002) and NVIDIA (0x10de) cards under /sys/class/drm, named from the
	/// vendor and the PCI ids.
	/// </summary>
	public static IEnumerable<GpuCard> Gpus()
	{
		foreach (string card in SubFolders(Sys("class/drm"), "card*").Where(x => Regex.IsMatch(Path.GetFileName(x), @"^card\d+$")))
		{
			string device = Path.Combine(card, "device");
			string vendor = Read(Path.Combine(device, "vendor"));
			if (vendor == "0x1002" || vendor == "0x10de")
			{
				bool isAmd = vendor == "0x1002";
				yield return new GpuCard
				{
					Device = device,
					IsAmd = isAmd,
					Name = (isAmd ? "AMD " : "NVIDIA ") + vendor + ":" + Read(Path.Combine(device, "device"))
				};
			}
		}
	}
}
