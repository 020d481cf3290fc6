namespace IxneVia.BL.Interfaces
{
	/// <summary>
	/// Calls from the dock to the benchmarking helper.
	/// </summary>
	public interface IDockBenchmarkingAPI
	{
		void StartQueryingHardware(int i_Interval);

		void StartQueryingProcesses(int i_Interval);

		void StopQueryingHardware();

		void StopQueryingProcesses();

		void Die();

		void Ping();

		void Pong();
	}
}
