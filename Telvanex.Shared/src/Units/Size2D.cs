/*
 * Describes a two-dimensional size as two Length components. The constructor throws
 * ArgumentException, naming the offending parameter, if either component is below Length.Zero.
 * Equality compares X first and checks Y only when X matches.
 */
using System;
using System.Diagnostics;

namespace Telvanex.Shared.Units
{
	[DebuggerDisplay("{X}, {Y}")]
	public struct Size2D: IEquatable<Size2D>
	{
		public Length X { get; }
		public Length Y { get; }

		public Size2D(Length x, Length y)
		{
			if (x.CompareTo(Length.Zero) < 0)
			{
				throw new ArgumentException("size cannot be less than 0",nameof(x));
			}
			if (y.CompareTo(Length.Zero) < 0)
			{
				throw new ArgumentException("size cannot be less than 0", nameof(y));
			}
			X = x;
			Y = y;
		}

		public bool Equals(Size2D other)
		{
			if (X.CompareTo(other.X) == 0)
			{
				return Y.CompareTo(other.Y) == 0;
			}
			else
			{
				return false;
			}

		}
	}
}
