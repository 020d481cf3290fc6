/*
 * ProcessUsageInfo takes a process list and exposes the top ten by CPU and by private working set,
 * hiding the full list from JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using OpenHardwareMonitor.Hardware;

namespace LorreTo.Model
{
	public class BasicProcessInfo
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}

	public class ProcessInfo : BasicProcessInfo
	{
		public ulong PrivateWorkingSet { get; set; }
		public double PrecentProcessorTime { get; set; }
	}

	public class ProcessUsageInfo
	{
		[JsonIgnore]
		public List<ProcessInfo> Processes;

		/// <summary>
		/// Takes the first ten in the list's current order, so the list must already be sorted by
		/// CPU, highest first.
		/// </summary>
		public List<ProcessInfo> TopCpuUsage { get { return Processes.Take(10).ToList(); } }

		public List<ProcessInfo> TopMemoryUsage
		{
			get
			{

				// Reorders all processes by descending private working set.
				var sortedByMemory = new List<ProcessInfo>(Processes);
				// Sorting a copy leaves Processes unchanged. With fewer than ten processes, all of
				// them are returned.
				sortedByMemory.Sort((x, y) => x.PrivateWorkingSet < y.PrivateWorkingSet ? 1 : x.PrivateWorkingSet > y.PrivateWorkingSet ? -1 : 0);

				return sortedByMemory.Take(10).ToList();
			}
		}
	}
}
