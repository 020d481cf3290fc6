/*
 * Extends the shared hardware record with CPU clock speed and core count.
 */
namespace LorreTo.Model
{
	public class CpuInfo : HardwareInfo
	{
		public double? MaxClockSpeed { get; set; }

		public int NumCores { get; set; }
	}
}
