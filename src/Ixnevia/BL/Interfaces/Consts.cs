namespace IxneVia.BL.Interfaces
{
	public static class Consts
	{
		/// <summary>
		/// The pipe on which the helper serves the dock in benchmark mode.
		/// </summary>
		public const string k_BenchmarkPipeName = "Ixnevia.Benchmarking";
	}
}
