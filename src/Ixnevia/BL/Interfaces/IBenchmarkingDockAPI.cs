namespace IxneVia.BL.Interfaces
{
	/// <summary>
	/// Calls from the benchmarking helper to the dock.
	/// </summary>
	public interface IBenchmarkingDockAPI
	{
		void OnSystemHardwareInfoReady(string i_Stats);

		void OnProcessUsageInfoReady(string i_Stats);

		void Ping();

		void Pong();
	}
}
