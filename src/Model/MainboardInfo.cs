/*
 * Marks mainboard entries so CompositeHardwareInfo can pick them by type.
 */
using System.Net.NetworkInformation;
using OpenHardwareMonitor.Hardware;

namespace LorreTo.Model
{
	public class MainboardInfo : HardwareInfo
	{

	}
}
