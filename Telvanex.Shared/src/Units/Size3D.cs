/*
 * Three-dimensional size made of Length components. The constructor checks X, Y and Z in that
 * order against Length.Zero and throws ArgumentException for the first negative one, naming its
 * parameter. Equality goes through each component's CompareTo.
 */
using System;
using System.Diagnostics;

namespace Telvanex.Shared.Units
{
	[DebuggerDisplay("{X}, {Y}, {Z}")]
	public struct Size3D: IEquatable<Size3D>
	{
		public Length X { get; }
		public Length Y { get; }

		public Length Z { get; }

		public Size3D(Length x, Length y, Length z)
		{
			if (x.CompareTo(Length.Zero) < 0)
			{
				throw new ArgumentException("size component cannot be less than 0", nameof(x));
			}
			if (y.CompareTo(Length.Zero) < 0)
			{
				throw new ArgumentException("size component cannot be less than 0", nameof(y));
			}
			if (z.CompareTo(Length.Zero) < 0)
			{
				throw new ArgumentException("size component cannot be less than 0", nameof(z));
			}
			X = x;
			Y = y;
			Z = z;
		}

		/// <summary>
		/// Y and Z are compared only when X already matches.
		/// </summary>
		public bool Equals(Size3D other)
		{
			if (X.CompareTo(other.X) == 0)
			{
				return Y.CompareTo(other.Y) == 0 && Z.CompareTo(other.Z) == 0;
			}
			else
			{
				return false;
			}
		}
	}
}
