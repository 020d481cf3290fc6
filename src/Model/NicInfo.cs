/*
 * Network adapter entries with description and current send and receive rates; the live
 * NetworkInterface is kept out of JSON.
 */
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using OpenHardwareMonitor.Hardware;

namespace LorreTo.Model
{
	public class NicInfo : HardwareInfo
	{
		public string Description {get; set;}

		[JsonIgnore]
		public NetworkInterface NetInterface {get; set;}

		public double? CurrentSendRate;

		public double? CurrentReceiveRate;

	}
}
