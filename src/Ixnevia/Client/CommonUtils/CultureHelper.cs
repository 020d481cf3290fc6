using System.Globalization;

namespace IxneVia.Client.CommonUtils
{
	/// <summary>
	/// Keeps the user's culture, saved at start-up before threads default to the invariant one.
	/// </summary>
	public static class CultureHelper
	{
		public static CultureInfo OriginalCulture { get; set; }
	}
}
