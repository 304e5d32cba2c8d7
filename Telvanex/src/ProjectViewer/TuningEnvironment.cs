/*
 * Tuning medium with explicit values: None 0, Air 1, Water 2.
 */
namespace Telvanex.ProjectViewer
{
	public enum TuningEnvironment
	{
        None = 0,
		Air = 1,
		Water = 2
	}
}
