/*
 * Disk entries carry a usage sample of nullable read and write rates.
 */
using OpenHardwareMonitor.Hardware;
using LorreTo.Helpers;

namespace LorreTo.Model
{
	public class HddInfo : HardwareInfo
	{
		public HddUsageInfo Usage { get; set; }
	}

	public class HddUsageInfo
	{
		public double? WriteRate;

		public double? ReadRate;

	}
}
