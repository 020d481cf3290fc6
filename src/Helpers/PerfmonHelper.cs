/*
 * Samples read and write operations per second for one physical disk through Windows performance
 * counters. The caller passes part of the disk's instance name, and the full name is looked up
 * once and cached in a static map. Two counters are then primed, the thread waits half a second,
 * and the second readings are returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using LorreTo.Model;

namespace LorreTo.Helpers
{
	public class PerfmonHelper
	{
		private static readonly Dictionary<string, string> PartialToFullInstancenames = new Dictionary<string, string>();

		public static HddUsageInfo GetHddReadWriteSpeeds(string i_PartialInstanceName)
		{
			try
			{
				string instanceName;
				// A partial name with no match is cached as null, so later calls for it return
				// null without listing instances again.
				if (PartialToFullInstancenames.ContainsKey(i_PartialInstanceName))
				{
					instanceName = PartialToFullInstancenames[i_PartialInstanceName];
				}
				else
				{
					var pcat = new PerformanceCounterCategory("PhysicalDisk");
					instanceName = pcat.GetInstanceNames().FirstOrDefault(i_InstanceName => i_InstanceName.Contains(i_PartialInstanceName));
					PartialToFullInstancenames.Add(i_PartialInstanceName, instanceName);
				}
				if (string.IsNullOrEmpty(instanceName))
					return null;
				using (var readCounter = new PerformanceCounter())
				using (var writeCounter = new PerformanceCounter())
				{
					readCounter.CategoryName = "PhysicalDisk";
					readCounter.CounterName = "Disk Reads/sec";
					readCounter.InstanceName = instanceName;

					writeCounter.CategoryName = "PhysicalDisk";
					writeCounter.CounterName = "Disk Writes/sec";
					writeCounter.InstanceName = instanceName;

					// A rate counter gives 0 on its first NextValue, so this priming read and the
					// 500 ms wait are what make the next reading a real rate.
					readCounter.NextValue();
					writeCounter.NextValue();
					Thread.Sleep(500);

					return new HddUsageInfo
					{
						ReadRate = Math.Round(readCounter.NextValue(), 4, MidpointRounding.AwayFromZero),
						WriteRate = Math.Round(writeCounter.NextValue(), 4, MidpointRounding.AwayFromZero)
					};
				}
			}
			catch (Exception e)
			{
				// Any failure is logged and ends in null. This includes a null partial name, which
				// makes ContainsKey throw.
				LorreTo.BenchmarkingManager.Logger.LogError("Error in perfmonHelper: ", e);
			}
			
			return null;
		}
	}
}
