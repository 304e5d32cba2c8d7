/*
 * Video tool display mode: Scaled, which is zero, or Unscaled.
 */
namespace Telvanex.Tools
{
	public enum VideoToolMode
	{
		Scaled,
		Unscaled
	}
}
