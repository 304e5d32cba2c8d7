using Telvanex.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Telvanex.CollisionChecking
{
    /// <summary>
    /// Per-XY reduction of voxel columns used by the collision check.
    /// </summary>
    public static class ReducedVoxels
    {
        /// <summary>
        /// Tolerance is in the units of the coordinates and applies to X, Y and Z separately.
        /// </summary>
        private const double Tolerance = 2d;

        public enum Position { Bottom, Top }

        /// <summary>
        /// Reduces the voxels to one representative per exact (X,Y) position:
        /// the last occurrence for <see cref="Position.Top"/>, the first for
        /// <see cref="Position.Bottom"/>.
        /// <para/>
        /// The representatives are sorted in ascending (X, Y, Z) order with NaN
        /// last and ties kept by index, then deduplicated: a representative whose
        /// X, Y and Z all lie within <see cref="Tolerance"/> of one already kept
        /// is dropped. The survivors are returned as indices in that order.
        /// </summary>
        public static IList<int> Reduce(double[] x, double[] y, double[] z, int n, Position position)
        {
            Dictionary<string, int> byXY = new Dictionary<string, int>(n);
            int nan = 0;
            for (int i = 0; i < n; i++)
            {
                double gx = x[i], gy = y[i];

                string k;
                if (double.IsNaN(gx) || double.IsNaN(gy))
                    k = "\0nan" + (nan++);
                else
                    k = gx.ToString("R", CultureInfo.InvariantCulture) + "," + gy.ToString("R", CultureInfo.InvariantCulture);

                if (position == Position.Top)
                    byXY[k] = i;                               // last occurrence wins
                else if (!byXY.ContainsKey(k))
                    byXY.Add(k, i);                            // first occurrence
            }

            // Dictionary order is not defined, so the explicit sort fixes the output order.
            List<int> reps = new List<int>(byXY.Values);
            reps.Sort(delegate (int a, int b)
            {
                int c = CompareNaNLast(x[a], x[b]);
                if (c != 0) return c;
                c = CompareNaNLast(y[a], y[b]);
                if (c != 0) return c;
                c = CompareNaNLast(z[a], z[b]);
                if (c != 0) return c;
                return a.CompareTo(b);
            });

            // Dedup over the per-XY representatives. Sorting by (X,Y,Z) brings
            // near-equal coordinates together, and the earlier one is kept.
            List<int> kept = new List<int>();
            foreach (int i in reps)
            {
                double gx = x[i], gy = y[i], gz = z[i];

                bool subsumed = false;
                for (int k = kept.Count - 1; k >= 0; --k)
                {
                    int j = kept[k];
                    // kept is ascending in X. Once a kept voxel lies more than Tolerance below in
                    // X, none further back can match.
                    if (!(gx - x[j] <= Tolerance)) break;
                    if (Math.Abs(gx - x[j]) <= Tolerance && Math.Abs(gy - y[j]) <= Tolerance && Math.Abs(gz - z[j]) <= Tolerance)
                    {
                        subsumed = true;
                        break;
                    }
                }
                // Each voxel is compared only with kept ones. With (0,0,0), (1,0,0) and (3,0,0),
                // the second is dropped and the third is kept, even though it lies within 2 of the
                // dropped one.
                if (!subsumed) kept.Add(i);
            }

            return kept;
        }

        /// <summary>
        /// Compares two values with <see cref="double.NaN"/> sorting last;
        /// two NaNs compare equal.
        /// </summary>
        private static int CompareNaNLast(double a, double b)
        {
            bool na = double.IsNaN(a), nb = double.IsNaN(b);
            if (na || nb) return na == nb ? 0 : (na ? 1 : -1);
            return a < b ? -1 : (a > b ? 1 : 0);
        }
    }
}
