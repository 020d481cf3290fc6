/*
 * Extends the shared hardware record with GPU memory size, and derives peak core and memory clocks
 * from its clock sensors.
 */
using System.Linq;
using OpenHardwareMonitor.Hardware;

namespace LorreTo.Model
{
	public class GpuInfo : HardwareInfo
	{
		public uint? TotalRam { get; set; }

		public double? MaxClockSpeed
		{
			get
			{
				// Matches by substring, so every clock whose name contains "GPU Core" counts
				// toward the maximum.
				return Clocks
					.Where(x => x.Name.Contains("GPU Core"))
					.Max(x => x.Max);
			}
		}

		public double? MaxMemorySpeed
		{
			get
			{
				return Clocks
					.Where(x => x.Name.Contains("GPU Memory"))
					.Max(x => x.Max);
			}
		}
	}
}
