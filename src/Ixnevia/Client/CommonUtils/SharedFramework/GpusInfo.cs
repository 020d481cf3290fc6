using System.Management;
using System.Text.RegularExpressions;

namespace IxneVia.Client.CommonUtils.SharedFramework
{
	public static class GpusInfo
	{
		/// <summary>
		/// True when the Name of a WMI Win32_VideoController names AMD, ATI or Radeon.
		/// </summary>
		public static bool HasAmdGpu
		{
			get
			{
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementObject mo in collection)
					{
						if (Regex.IsMatch(mo["Name"]?.ToString() ?? "", @"\b(AMD|ATI|Radeon)\b"))
						{
							return true;
						}
					}
				}

				return false;
			}
		}
	}
}
