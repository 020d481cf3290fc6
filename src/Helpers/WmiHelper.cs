/*
 * Queries WMI for per-process usage, GPU memory, CPU maximum clock speed and the number of memory
 * modules. Process data comes from two raw performance snapshots taken half a second apart, and
 * each process's CPU share is derived from them while the calling thread blocks. GPU and CPU
 * lookups match a name with a LIKE query and cache the result per name in static dictionaries,
 * empty results included, so each name reaches WMI once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using LorreTo.Model;
using System.Threading;
using System.Runtime.ConstrainedExecution;
using LorreTo.Utils;

namespace LorreTo.Helpers
{
	public class WmiHelper
	{
		private static readonly Dictionary<string, uint?> TotalRamForGpu = new Dictionary<string, uint?>();
		private static readonly Dictionary<string, double?> MaxClockSpeedForCpu = new Dictionary<string, double?>();

		public static List<ProcessInfo> GetProcessesInfo()
		{
			var processes = new List<ProcessInfo>();

			try
			{
				var queryBeforeSleep = new Dictionary<int, Tuple35<ulong, ulong>>(); // <ProcessID, (PercentProcessorTime, TimeStamp_Sys100NS)>

				string beforeQuery = "SELECT IDProcess, Name, WorkingSetPrivate, PercentProcessorTime, TimeStamp_Sys100NS FROM Win32_PerfRawData_PerfProc_Process";

				using (ManagementObjectSearcher mosBeforeQuery = new ManagementObjectSearcher(beforeQuery))
				using (ManagementObjectCollection collectionBeforeQuery = mosBeforeQuery.Get())
				{
					foreach (ManagementObject mo in collectionBeforeQuery)
					{
						try
						{
							int processId = Int32.Parse(mo["IDProcess"].ToString());
							string name = mo["Name"].ToString();
							ulong privateWorkingSet = UInt64.Parse(mo["WorkingSetPrivate"].ToString());
							ulong percentProcessorTime = UInt64.Parse(mo["PercentProcessorTime"].ToString());
							ulong timeStamp = UInt64.Parse(mo["TimeStamp_Sys100NS"].ToString());

							// A repeated id makes Add throw before the process is listed, so every
							// listed process has a first sample in queryBeforeSleep.
							if (processId == 0)
								continue;

							queryBeforeSleep.Add(processId, new Tuple35<ulong, ulong>(percentProcessorTime, timeStamp));
							processes.Add(new ProcessInfo
							{
								Id = processId,
								Name = name,
								PrivateWorkingSet = privateWorkingSet
							});
						}
						catch { }
						finally
						{
							mo.Dispose();
						}
					}
				}

				Thread.Sleep(500);
				string nextQuery = "SELECT IDProcess, PercentProcessorTime, TimeStamp_Sys100NS FROM Win32_PerfRawData_PerfProc_Process";
				using (ManagementObjectSearcher mosAfterQuery = new ManagementObjectSearcher(nextQuery))
				using (ManagementObjectCollection collectionAfterQuery = mosAfterQuery.Get())
				{
					foreach (ManagementObject mo in collectionAfterQuery)
					{
						try
						{
							int pid = Int32.Parse(mo["IDProcess"].ToString());
							ulong percentProcessorTime = UInt64.Parse(mo["PercentProcessorTime"].ToString());
							ulong timeStamp = UInt64.Parse(mo["TimeStamp_Sys100NS"].ToString());

							if (pid == 0)
								continue;

							ProcessInfo process = processes.FirstOrDefault(x => x.Id == pid);
							// Processes seen only in the second snapshot are ignored. Those that
							// are gone by then keep a CPU value of 0.
							if (process == null)
								continue;

							Tuple35<ulong, ulong> oldValue = queryBeforeSleep[pid];

							// The expression reduces to the CPU-time delta over the wall-clock
							// delta, times 100. For example, 2,500,000 more units of processor
							// time across a 5,000,000-unit window gives 50. No division by the
							// number of processors is made.
							process.PrecentProcessorTime = (100 - (1 - (double)(percentProcessorTime - oldValue.Item1) / (double)(timeStamp - oldValue.Item2)) * 100);
						}
						catch { }
						finally
						{
							mo.Dispose();
						}
					}
				}

				// Idle and _Total are dropped after measuring. The list is then sorted by CPU
				// share, highest first, which ProcessUsageInfo.TopCpuUsage relies on.
				processes.RemoveAll(x => x.Name == "Idle" || x.Name == "_Total");
				processes.Sort((x, y) => x.PrecentProcessorTime < y.PrecentProcessorTime ? 1 : x.PrecentProcessorTime > y.PrecentProcessorTime ? -1 : 0);
			}
			catch
			{
				
			}

			// Any failure in the queries keeps whatever was gathered so far, so the list may be
			// partial or empty.
			return processes;
		}

		/// <summary>
		/// Doubles backslashes and backslash-escapes single quotes so a name can sit inside a
		/// quoted WQL string. Null passes through unchanged.
		/// </summary>
		private static string EscapeWql(string value)
		{
			if (value == null)
				return null;
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		public static uint? GetTotalRamForGpu(string gpuName)
		{
			if (TotalRamForGpu.ContainsKey(gpuName))
				return TotalRamForGpu[gpuName];

			// Returns the first non-null AdapterRAM among matching adapters, in MiB; for example,
			// 2147483648 bytes / 1048576 = 2048. With no match the result is 0, which is cached,
			// so the method never returns null.
			uint ram = 0;
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
				string.Format("select AdapterRAM from Win32_VideoController where Name LIKE '%{0}%'", EscapeWql(gpuName))))
			using (ManagementObjectCollection collection = searcher.Get())
			{
				foreach (ManagementObject mo in collection)
				{
					try
					{
						uint? adapterRam = (uint?)mo.Properties["AdapterRAM"].Value;

						if (adapterRam == null)
							continue;

						ram = adapterRam.Value / (1024 * 1024);
						break;
					}
					catch { continue; }
					finally { mo.Dispose(); }
				}
				// A failing query or enumeration throws out of the method before this line, so
				// nothing is cached for that name.
				TotalRamForGpu.Add(gpuName, ram);
			}

			return ram;
		}

		public static double? GetMaxClockSpeedForCpu(string cpuName)
		{
			if (MaxClockSpeedForCpu.ContainsKey(cpuName))
				return MaxClockSpeedForCpu[cpuName];

			// Takes the first MaxClockSpeed that parses as a number. If none does, null is cached
			// and returned, so that name is not queried again.
			double? clockSpeed = null;
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
				string.Format("select MaxClockSpeed from Win32_Processor where Name LIKE '%{0}%'", EscapeWql(cpuName))))
			using (ManagementObjectCollection collection = searcher.Get())
			{
				foreach (ManagementObject mo in collection)
				{
					try 
					{
						double parsedClockSpeed;
						if (!double.TryParse(mo.Properties["MaxClockSpeed"].Value.ToString(), out parsedClockSpeed))
							continue;

						clockSpeed = parsedClockSpeed;
						break;
					}
					catch { }
				}
				MaxClockSpeedForCpu.Add(cpuName, clockSpeed);
			}

			return clockSpeed;
		}

		private static int? s_NumOfMemoryModules;

		public static int? NumOfMemoryModules
		{
			get
			{
				// Count is never null, so the query runs only once unless it throws, and a count
				// of 0 is kept as well.
				if (!s_NumOfMemoryModules.HasValue)
					s_NumOfMemoryModules = GetNumOfMemoryModules();
				return s_NumOfMemoryModules;
			}
		}

		private static int? GetNumOfMemoryModules()
		{
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select MemoryType from Win32_PhysicalMemory"))
			using (ManagementObjectCollection collection = searcher.Get())
			{
				return collection.Count;
			}
		}
	}
}
