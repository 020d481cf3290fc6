/*
 * Wraps one hardware-monitor sensor for JSON. The name and readings are read live from Sensor on
 * each access, and UnitName is set by the caller.
 */
using Newtonsoft.Json;
using OpenHardwareMonitor.Hardware;
using System;
using System.Management;
using System.Net.NetworkInformation;

namespace LorreTo.Model
{
	/// <summary>
	/// Represents a single sensor
	/// </summary>
	public class SensorInfo
	{
		[JsonIgnore]
		public ISensor Sensor { get; set; }

		public string Name { get { return Sensor.Name; } }

		/// <summary>
		/// Readings are rounded to four decimals, half away from zero; for example, 45.123456 gives
		/// 45.1235. A missing reading stays null.
		/// </summary>
		public float? Value { get { return Sensor.Value.HasValue ? (float?)Math.Round(Sensor.Value.Value, 4 , MidpointRounding.AwayFromZero) : null ; } }
		public float? Min { get { return Sensor.Min.HasValue ? (float?)Math.Round(Sensor.Min.Value, 4, MidpointRounding.AwayFromZero) : null; } }
		public float? Max { get { return Sensor.Max.HasValue ? (float?)Math.Round(Sensor.Max.Value, 4, MidpointRounding.AwayFromZero) : null; } }

		public string UnitName { get; set; }
	}
	
}
