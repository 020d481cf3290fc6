/*
 * Holds general system details, here only a power plan name as text.
 */
namespace LorreTo.Model
{
	public class SystemGeneralInfo
	{
		public string PowerPlan;
	}
}
