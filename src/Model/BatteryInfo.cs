/*
 * Extends the shared hardware record with battery fields, and turns the numeric Status code into a
 * readable label.
 */
namespace LorreTo.Model
{
	public class BatteryInfo : HardwareInfo
	{
		public int Status { get; set; }

		public string StatusDescription
		{
			get
			{
				// Any code not listed falls through to "Unknown". For example, 0 and 10 are not
				// cases, so Status 10 yields "Unknown".
				switch (Status)
				{
					case 1:
						return "Discharging";
					case 2:
						return "Connected to AC";
					case 3:
						return "Fully Charged";
					case 4:
						return "Low";
					case 5:
						return "Critical";
					case 6:
						return "Charging";
					case 7:
						return "Charging High";
					case 8:
						return "Charging Low";
					case 9:
						return "Charging Critical";
					case 11:
						return "Partially Charged";
					default:
						return "Unknown";
				}
			}
		}

		public int? TimeRemaining { get; set; }

		public int? PercentageLeft { get; set; }
	}
}
