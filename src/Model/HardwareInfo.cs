/*
 * Base record shared by the CPU, GPU and battery info types. It wraps an OpenHardwareMonitor
 * hardware object and sorts that object's sensors into one list per sensor kind, tagging each
 * entry with a display unit. AddSensor and RemoveSensor pick the list by SensorType. The
 * constructor creates all eight lists, so neither method needs null checks. Dispose detaches the
 * BenchmarkingManager sensor handlers from the hardware. The hardware object itself is left out of
 * JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using OpenHardwareMonitor.Hardware;

namespace LorreTo.Model
{
	public abstract class HardwareInfo : IDisposable
	{
		[JsonIgnore]
		public IHardware Hardware { get; set; }

		///<summary>
		/// Storing the object's name. If null, HardwareInfo.Name will return the name from Hardware.
		///</summary>
		[JsonIgnore]
		private string m_Name;
		public string Name
		{
			// Until a name is set, this reads Hardware.Name, so reading Name with both unset
			// dereferences a null Hardware and throws.
			get => m_Name ?? Hardware.Name;
			set => m_Name = value;
		}

		public List<SensorInfo> Voltages { get; set; }

		public List<SensorInfo> Temperatures { get; set; }

		public List<SensorInfo> Fans { get; set; }

		public List<SensorInfo> Controls { get; set; }

		public List<SensorInfo> Clocks { get; set; }

		public List<SensorInfo> Load { get; set; }

		public List<SensorInfo> Powers { get; set; }

		public List<SensorInfo> Data { get; set; }

		protected HardwareInfo()
		{
			Voltages = new List<SensorInfo>();
			Temperatures = new List<SensorInfo>();
			Fans = new List<SensorInfo>();
			Controls = new List<SensorInfo>();
			Clocks = new List<SensorInfo>();
			Load = new List<SensorInfo>();
			Powers = new List<SensorInfo>();
			Data = new List<SensorInfo>();
		}

		/// <summary>
		/// Needs Hardware to be set. It removes only the two event handlers and leaves the sensor
		/// lists as they are.
		/// </summary>
		public void Dispose()
		{
			Hardware.SensorAdded -= BenchmarkingManager.OnSensorAdded;
			Hardware.SensorRemoved -= BenchmarkingManager.OnSensorRemoved;
		}

		/// <summary>
		/// Factor, Flow, Level and any type not listed are ignored, so such sensors appear in no
		/// list. There is no duplicate check, so adding the same sensor twice stores two entries.
		/// </summary>
		public void AddSensor(ISensor i_Sensor)
		{
			switch (i_Sensor.SensorType)
			{
				case SensorType.Voltage:
					Voltages.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "V" });
					break;

				case SensorType.Clock:
					Clocks.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "MHz" });
					break;

				case SensorType.Temperature:
					Temperatures.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "°C" });
					break;

				case SensorType.Load:
					Load.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "%" });
					break;

				case SensorType.Fan:
					Fans.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "RPM" });
					break;

				case SensorType.Control:
					Controls.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "%" });
					break;

				case SensorType.Data:
					// Every Data sensor is given the unit GB.
					Data.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "GB" });
					break;

				case SensorType.Power:
					Powers.Add(new SensorInfo { Sensor = i_Sensor, UnitName = "W" });
					break;

				case SensorType.Factor:
				case SensorType.Flow:
				case SensorType.Level:
					break;
			}
		}

		/// <summary>
		/// Matches on Sensor by reference, since == on an interface type cannot be overloaded.
		/// Every matching entry in that type's list is removed, so a sensor that was added twice
		/// goes in one call. Ignored types do nothing here, as they do in AddSensor.
		/// </summary>
		public void RemoveSensor(ISensor i_Sensor)
		{
			switch (i_Sensor.SensorType)
			{
				case SensorType.Voltage:
					Voltages.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Clock:
					Clocks.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Temperature:
					Temperatures.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Load:
					Load.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Fan:
					Fans.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Control:
					Controls.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Data:
					Data.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Power:
					Powers.RemoveAll(x => x.Sensor == i_Sensor);
					break;

				case SensorType.Factor:
				case SensorType.Flow:
				case SensorType.Level:
					break;
			}
		}
	}
}
