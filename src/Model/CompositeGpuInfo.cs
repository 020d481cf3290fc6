/*
 * Groups the machine's GPU records and reports a multi-GPU mode based on their hardware types.
 */
using System.Collections.Generic;
using System.Linq;
using OpenHardwareMonitor.Hardware;
using LorreTo.Enums;

namespace LorreTo.Model
{
	public class CompositeGpuInfo
	{
		public List<GpuInfo> Gpus { get; set; }

		public string Mode
		{
			get
			{
				// Two or more Nvidia or ATI GPUs give CrossFire if any of them is ATI, and SLI
				// otherwise. For example, two Nvidia and one ATI give CrossFire. Fewer than two
				// give Single.
				if (Gpus.Count(x => x.Hardware.HardwareType == HardwareType.GpuNvidia
				                    || x.Hardware.HardwareType == HardwareType.GpuAti) > 1)
				{
					if (Gpus.Any(x => x.Hardware.HardwareType == HardwareType.GpuAti))
					{
						return GpuMode.CrossFire.ToString();
					}

					return GpuMode.SLI.ToString();
				}

				return GpuMode.Single.ToString();
			}
		}
	}
}
