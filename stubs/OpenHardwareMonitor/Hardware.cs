// Stand-in for the OpenHardwareMonitor library (assembly OpenHardwareMonitorLib), which no package
// registry serves: the types and members that LorreTo calls, reading this machine through SysFs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OpenHardwareMonitor.Hardware
{
	public delegate void HardwareEventHandler(IHardware i_Hardware);

	public delegate void SensorEventHandler(ISensor i_Sensor);

	public enum HardwareType
	{
		Mainboard, SuperIO, CPU, RAM, GpuNvidia, GpuAti, TBalancer, Heatmaster, HDD
	}

	public enum SensorType
	{
		Voltage, Clock, Temperature, Load, Fan, Flow, Control, Level, Factor, Power, Data
	}

	public interface IParameter
	{
	}

	public interface IVisitor
	{
		void VisitComputer(IComputer i_Computer);

		void VisitHardware(IHardware i_Hardware);

		void VisitSensor(ISensor i_Sensor);

		void VisitParameter(IParameter i_Parameter);
	}

	public interface IComputer
	{
		void Traverse(IVisitor i_Visitor);
	}

	public interface IHardware
	{
		string Name { get; }

		HardwareType HardwareType { get; }

		ISensor[] Sensors { get; }

		IHardware[] SubHardware { get; }

		IHardware Parent { get; }

		void Update();

		void Accept(IVisitor i_Visitor);

		event SensorEventHandler SensorAdded;

		event SensorEventHandler SensorRemoved;
	}

	public interface ISensor
	{
		IHardware Hardware { get; }

		SensorType SensorType { get; }

		string Name { get; }

		float? Value { get; }

		float? Min { get; }

		float? Max { get; }
	}

	/// <summary>
	/// A reading; Min and Max follow the values set.
	/// </summary>
	public class Sensor : ISensor
	{
		private float? m_Value;

		public Sensor(string i_Name, SensorType i_SensorType, IHardware i_Hardware)
		{
			Name = i_Name;
			SensorType = i_SensorType;
			Hardware = i_Hardware;
		}

		public IHardware Hardware { get; }

		public SensorType SensorType { get; }

		public string Name { get; }

		public float? Value
		{
			get { return m_Value; }
			set
			{
				m_Value = value;
				if (value.HasValue)
				{
					Min = Math.Min(Min ?? value.Value, value.Value);
					Max = Math.Max(Max ?? value.Value, value.Value);
				}
			}
		}

		public float? Min { get; private set; }

		public float? Max { get; private set; }
	}

	/// <summary>
	/// A top-level hardware item without sub-hardware. Each takes its first reading when it is
	/// created and reads again on Update.
	/// </summary>
	public abstract class HardwareBase : IHardware
	{
		private readonly List<ISensor> m_Sensors = new List<ISensor>();

		protected HardwareBase(string i_Name, HardwareType i_HardwareType)
		{
			Name = i_Name;
			HardwareType = i_HardwareType;
		}

		public string Name { get; }

		public HardwareType HardwareType { get; }

		public ISensor[] Sensors => m_Sensors.ToArray();

		/// <summary>
		/// Always empty in this stub, unlike the real library, whose mainboard lists its Super I/O
		/// chips as sub-hardware.
		/// </summary>
		public IHardware[] SubHardware => new IHardware[0];

		public IHardware Parent => null;

		public event SensorEventHandler SensorAdded;

		/// <summary>
		/// No sensor is ever removed here.
		/// </summary>
		public event SensorEventHandler SensorRemoved
		{
			// Handlers are dropped here, so none is ever called, unlike the real library, whose
			// hardware raises SensorRemoved when a sensor is deactivated.
			add { }
			remove { }
		}

		public abstract void Update();

		public void Accept(IVisitor i_Visitor)
		{
			i_Visitor.VisitHardware(this);
		}

		protected Sensor AddSensor(string i_Name, SensorType i_SensorType)
		{
			Sensor sensor = new Sensor(i_Name, i_SensorType, this);
			m_Sensors.Add(sensor);
			SensorAdded?.Invoke(sensor);
			return sensor;
		}
	}

	/// <summary>
	/// Opens the kinds of hardware that are enabled. While open, enabling a kind adds its hardware
	/// and raises HardwareAdded; disabling it removes the hardware and raises HardwareRemoved.
	/// </summary>
	public class Computer : IComputer
	{
		private readonly Dictionary<string, Func<IEnumerable<IHardware>>> m_Factories = new Dictionary<string, Func<IEnumerable<IHardware>>>
		{
			{ "Mainboard", () => new[] { new Mainboard() } },
			{ "CPU", () => new[] { new CPU.GenericCPU() } },
			{ "RAM", () => new[] { new RAM.GenericRAM() } },
			{ "GPU", () => SysFs.Gpus().Select(x => new Gpu(x)) },
			{ "HDD", () => DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady).Select(x => new HDD.AbstractHarddrive(x)) }
		};
		private readonly HashSet<string> m_Enabled = new HashSet<string>();
		private readonly Dictionary<string, IHardware[]> m_Hardware = new Dictionary<string, IHardware[]>();
		private bool m_Open;

		public event HardwareEventHandler HardwareAdded;

		public event HardwareEventHandler HardwareRemoved;

		public bool MainboardEnabled { get => m_Enabled.Contains("Mainboard"); set => SetEnabled("Mainboard", value); }

		public bool CPUEnabled { get => m_Enabled.Contains("CPU"); set => SetEnabled("CPU", value); }

		public bool RAMEnabled { get => m_Enabled.Contains("RAM"); set => SetEnabled("RAM", value); }

		public bool GPUEnabled { get => m_Enabled.Contains("GPU"); set => SetEnabled("GPU", value); }

		public bool HDDEnabled { get => m_Enabled.Contains("HDD"); set => SetEnabled("HDD", value); }

		public void Open()
		{
			if (!m_Open)
			{
				m_Open = true;
				m_Enabled.ToList().ForEach(Add);
			}
		}

		public void Close()
		{
			m_Hardware.Keys.ToList().ForEach(Remove);
			m_Open = false;
		}

		public void Accept(IVisitor i_Visitor)
		{
			i_Visitor.VisitComputer(this);
		}

		public void Traverse(IVisitor i_Visitor)
		{
			foreach (IHardware hardware in m_Hardware.Values.SelectMany(x => x).ToArray())
			{
				hardware.Accept(i_Visitor);
			}
		}

		private void SetEnabled(string i_Kind, bool i_Enabled)
		{
			if ((i_Enabled ? m_Enabled.Add(i_Kind) : m_Enabled.Remove(i_Kind)) && m_Open)
			{
				if (i_Enabled)
				{
					Add(i_Kind);
				}
				else
				{
					Remove(i_Kind);
				}
			}
		}

		private void Add(string i_Kind)
		{
			m_Hardware[i_Kind] = m_Factories[i_Kind]().ToArray();
			foreach (IHardware hardware in m_Hardware[i_Kind])
			{
				HardwareAdded?.Invoke(hardware);
			}
		}

		private void Remove(string i_Kind)
		{
			if (m_Hardware.TryGetValue(i_Kind, out IHardware[] hardwares))
			{
				m_Hardware.Remove(i_Kind);
				foreach (IHardware hardware in hardwares)
				{
					HardwareRemoved?.Invoke(hardware);
				}
			}
		}
	}
}
