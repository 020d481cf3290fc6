/*
 * An OpenHardwareMonitor visitor that refreshes readings. Visiting the computer walks each of its
 * hardware nodes, and each node updates itself and then recurses into its sub-hardware.
 */
using System;
using OpenHardwareMonitor.Hardware;

namespace LorreTo.Utils
{
	internal class UpdateVisitor : IVisitor
	{
		public void VisitComputer(IComputer i_Computer)
		{
			try
			{
				i_Computer.Traverse(this);
			}
			catch (Exception ex)
			{
				BenchmarkingManager.Logger.LogError("Error on VisitComputer: ", ex);
			}
		}

		public void VisitHardware(IHardware i_Hardware)
		{
			try
			{
				// An exception is logged and skips the rest of this node's sub-hardware, while the
				// other hardware nodes still update.
				i_Hardware.Update();
				foreach (IHardware subHardware in i_Hardware.SubHardware)
				{
					subHardware.Accept(this);
				}
			}
			catch (Exception ex)
			{
				BenchmarkingManager.Logger.LogError("Error on VisitHardware: ", ex);
			}
		}

		public void VisitSensor(ISensor i_Sensor) { }

		public void VisitParameter(IParameter i_Parameter) { }
	}
}
