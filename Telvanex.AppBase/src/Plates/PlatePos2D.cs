using Telvanex.Shared.Units;

namespace Telvanex.Base.Plates
{
	/// <summary>
	/// A position on a plate, measured from its lower left corner with y pointing up.
	/// </summary>
	public readonly struct PlatePos2D
	{
		public Length X { get; }
		public Length Y { get; }

		public PlatePos2D(Length x, Length y)
		{
			X = x;
			Y = y;
		}

		/// <summary>
		/// Both values in millimetres.
		/// </summary>
		public PlatePos2D(double x, double y) : this(Length.FromMillimeter(x), Length.FromMillimeter(y))
		{
		}
	}
}
