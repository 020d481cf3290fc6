/*
 * MemoryInfo marks memory entries. CompositeMemoryInfo adds the module count and a total RAM
 * figure.
 */
using System;
using System.Collections.Generic;
using OpenHardwareMonitor.Hardware;

namespace LorreTo.Model
{
	public class MemoryInfo : HardwareInfo
	{

	}

	public class CompositeMemoryInfo
	{
		public List<MemoryInfo> Memory { get; set; }

		public int? NumOfMemoryModules;

		public int? TotalRam
		{
			get
			{
				// Sums available plus used memory of each entry's GenericRAM and rounds half away
				// from zero. For example, 3.25 + 4.25 = 7.5 gives 8, and an empty list gives 0.
				double? ram = 0;
				foreach (MemoryInfo memInfo in Memory)
					ram += (memInfo.Hardware as OpenHardwareMonitor.Hardware.RAM.GenericRAM).availableMemory.Value + 
						(memInfo.Hardware as OpenHardwareMonitor.Hardware.RAM.GenericRAM).usedMemory.Value;

				return (ram.HasValue ? 
					(int)Math.Round(ram.Value, 0, MidpointRounding.AwayFromZero) 
					: (int?)null);
			}
		}
	}
}
