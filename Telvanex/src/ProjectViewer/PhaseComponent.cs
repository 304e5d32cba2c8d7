using System;

namespace Telvanex.ProjectViewer
{	
	/// <summary>
	/// Which phase component of the oscillator approach curve should be used for the plotting.
	/// </summary>
	[Flags]
	public enum  PhaseComponent
	{
		/// <summary>
		/// One bit per component so several can be plotted at once, as in xValues | yValues giving
		/// 0x06.
		/// </summary>
		None				= 0,
		/// <summary>
		/// t-Values of the oscilator approach Point
		/// </summary>
		tValues          = 0x01,
		/// <summary>
		/// x-Values of the oscilator approach Point
		/// </summary>
		xValues          = 0x02,
		/// <summary>
		/// y-Values of the oscilator approach Point
		/// </summary>
		yValues          = 0x04
	}
}
