/*
 * Three GPU modes: one single-card value and two multi-card link modes.
 */
namespace LorreTo.Enums
{
	public enum GpuMode
	{
		Single, SLI, CrossFire
	}
}
