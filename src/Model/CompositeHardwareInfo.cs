/*
 * Groups a set of hardware entries into typed views for JSON output. Each property filters
 * Hardware by type on every read and builds new objects. Hardware and NumOfMemoryModules are left
 * out of serialization and only feed those views, while battery data is read straight from WMI's
 * Win32_Battery class.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace LorreTo.Model
{
	public class CompositeHardwareInfo
	{
		public MainboardInfo Mainboard {
			get {
				// Returns the first mainboard in the set's enumeration order, or null when there
				// is none.
				if (!Hardware.OfType<MainboardInfo>().Any())
					return null;
				return Hardware.OfType<MainboardInfo>().ToList()[0];
			}
		}


		public CompositeMemoryInfo Memory
		{
			get
			{
				return new CompositeMemoryInfo
				{
					Memory = Hardware.OfType<MemoryInfo>().ToList(),
					NumOfMemoryModules = NumOfMemoryModules
				};
			}
		}

		public List<CpuInfo> Cpus {
			get { return Hardware.OfType<CpuInfo>().ToList(); }
		}

		public CompositeGpuInfo Gpus { 
			get
			{
				return new CompositeGpuInfo
				{
					Gpus = Hardware.OfType<GpuInfo>().ToList()
				};
			}
		}

		public List<NicInfo> Nics {
			get { return Hardware.OfType<NicInfo>().ToList(); }
		}

		public List<HddInfo> Hdds {
			get { return Hardware.OfType<HddInfo>().ToList(); }
		}

		public BatteryInfo[] BatteriesInfo
		{
			get
			{
				// s_NoBatteries is static. Once a query finds no battery, every instance returns
				// the shared empty array without querying again.
				if(s_NoBatteries)
					return s_DummyList;

				try
				{
					var batteries = new List<BatteryInfo>();
					using (var win32Bat = new System.Management.ManagementClass("Win32_Battery"))
					using (var collection = win32Bat.GetInstances())
						foreach (System.Management.ManagementBaseObject battery in collection)
							try {
								// Run times above 10000 become null: 95 stays 95, while 20000
								// gives null. A battery whose fields fail to convert is logged and
								// left out, and if all of them fail, the no-battery flag is set.
								var estimatedTime = System.Convert.ToInt32(battery["EstimatedRunTime"]);
								batteries.Add(new BatteryInfo
								{
									Name = System.Convert.ToString(battery["Caption"]),
									Status = System.Convert.ToInt32(battery["BatteryStatus"]),
									TimeRemaining = estimatedTime > 10000? null: (int?)estimatedTime,
									PercentageLeft = System.Convert.ToInt32(battery["EstimatedChargeRemaining"])
								});
							} catch (System.Exception e) {
								LorreTo.BenchmarkingManager.Logger.LogError("Error while populating battery: ", e);
							}
					if(!batteries.Any())
						s_NoBatteries = true;
					return batteries.ToArray();
				}
				catch (System.Exception e)
				{
					// A failure of the whole query does not set the flag, so the next read tries
					// again.
					LorreTo.BenchmarkingManager.Logger.LogError("Error while populating batteries: ", e);
				}
				return s_DummyList;
			}
		}

		[JsonIgnore]
		public HashSet<HardwareInfo> Hardware;

		[JsonIgnore]
		public int? NumOfMemoryModules;
		
		[JsonProperty("General")]
		public SystemGeneralInfo GeneralInfo;

		[JsonIgnore]
		private static readonly BatteryInfo[] s_DummyList = new List<BatteryInfo>().ToArray();

		[JsonIgnore]
		private static bool s_NoBatteries = false;
	}
}
