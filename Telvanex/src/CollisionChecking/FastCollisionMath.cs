using Telvanex.Actions.Print3D;
using Telvanex.Shared;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Telvanex.CollisionChecking
{
    /// <summary>
    /// One print file as input to the collision engine: its origin and its
    /// relative voxel columns.
    /// </summary>
    public sealed class CollisionInputFile
    {
        /// <summary>
        /// The caller's identifier. It is copied into results and offender lists and plays no part
        /// in ordering.
        /// </summary>
        public int Index { get; set; }
        public string Name { get; set; }
        public double OriginX { get; set; }
        public double OriginY { get; set; }
        /// <summary>
        /// Offsets from the origin. A null Dx means the file has no geometry. Otherwise Dy, Dz and
        /// Pressure must match Dx in length.
        /// </summary>
        public double[] Dx { get; set; }
        public double[] Dy { get; set; }
        public double[] Dz { get; set; }
        public double[] Pressure { get; set; }
    }

    public sealed class CollisionFileResult
    {
        public int Index { get; set; }
        public bool Collided { get; set; }
        /// <summary>
        /// Index values of the earlier files this one collides with, in processing order.
        /// </summary>
        public List<int> Offenders { get; } = new List<int>();
        public List<ClearancePart> Parts { get; } = new List<ClearancePart>();

        /// <summary>
        /// True when this file collides with its OWN earlier voxels, rather than with
        /// a neighbouring file. Two parts inside the same file that want the same spot
        /// never meet in the cross-file pass, so the file is tested against itself.
        /// </summary>
        public bool SelfCollided { get; set; }
        public int SelfHitCount { get; set; }
        /// <summary>
        /// Zero-based voxel index in the file's input order, or -1 when the file does not collide
        /// with itself.
        /// </summary>
        public int FirstSelfCollisionVoxel { get; set; } = -1;
        public List<ClearancePart> SelfParts { get; } = new List<ClearancePart>();
    }

    public sealed class CollisionOptions
    {
        public ConsumableConfiguration Consumable { get; set; } = new ConsumableConfiguration();
        /// <summary>Voxel padding diameter in micrometers.</summary>
        public double VoxelPaddingDiameterInMicrometer { get; set; } = 4;
    }

    /// <summary>
    /// GUI-free batch collision engine: a single-threaded sweep over the files
    /// in the order of the counter in their names.
    /// </summary>
    public static class CollisionEngine
    {
        /// <summary>
        /// Returns one result per input file, at the file's position in files, even though files
        /// are processed in counter order. Each file is checked against itself and against the top
        /// voxels of every file processed before it. Throws when a file's voxel columns differ in
        /// length.
        /// </summary>
        public static IList<CollisionFileResult> Run(
            IList<CollisionInputFile> files,
            CollisionOptions options,
            Action<double> onProgress = null)
        {
            int n = files.Count;
            CollisionFileResult[] results = new CollisionFileResult[n];
            for (int i = 0; i < n; i++)
                results[i] = new CollisionFileResult { Index = files[i].Index };

            if (n == 0)
            {
                if (onProgress != null) onProgress(1);
                return results;
            }

            /* ── Parse counter from file name (NaN-last) ─────── */
            double[] counters = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The first "_No" followed by four digits gives the counter, so "cube_No0012"
                // gives 12. A file with no such match gets NaN.
                Match m = CounterPattern.Match(files[i].Name ?? string.Empty);
                counters[i] = m.Success ? double.Parse(m.Groups[1].Value) : double.NaN;
            }

            /* Sort indices; NaN last; ties broken by name, then original index. */
            int[] ord = new int[n];
            for (int i = 0; i < n; i++) ord[i] = i;
            // Files without a counter go last and keep their input order.
            Array.Sort(ord, (a, b) =>
            {
                double ca = counters[a], cb = counters[b];
                bool na = double.IsNaN(ca), nb = double.IsNaN(cb);
                if (na || nb)
                {
                    if (na && nb) return a.CompareTo(b);
                    return na ? 1 : -1;
                }
                if (ca != cb) return ca.CompareTo(cb);
                // Tie-break: compare names ordinal, then original index —
                // guarantees deterministic order independent of sort stability.
                int cmp = string.CompareOrdinal(files[a].Name ?? string.Empty,
                                                files[b].Name ?? string.Empty);
                return cmp != 0 ? cmp : a.CompareTo(b);
            });

            /* ── Materialise per-file geometry and absolute columns ───── */
            FileRecord[] records = new FileRecord[n];
            int totalTops = 0;
            for (int seq = 0; seq < n; seq++)
            {
                CollisionInputFile f = files[ord[seq]];
                FileRecord r = records[seq] = new FileRecord { File = f, InputPosition = ord[seq] };

                int nv = f.Dx != null ? f.Dx.Length : 0;
                // A file without voxels still gets a result but takes no part in either pass.
                if (nv == 0) continue;
                if (f.Dy.Length != nv || f.Dz.Length != nv || f.Pressure.Length != nv)
                    throw new InvalidOperationException("Inconsistent voxel column lengths in \"" + f.Name + "\".");

                double[] ax = new double[nv], ay = new double[nv];
                for (int i = 0; i < nv; i++)
                {
                    ax[i] = f.Dx[i] + f.OriginX;
                    ay[i] = f.Dy[i] + f.OriginY;
                }
                r.AbsoluteX = ax;
                r.AbsoluteY = ay;
                r.AbsoluteZ = f.Dz;    // Z is not offset
                // Bottoms are what a file presents to earlier material. Tops are what it leaves
                // for later files.
                r.BottomIndices = ReducedVoxels.Reduce(ax, ay, f.Dz, nv, ReducedVoxels.Position.Bottom);
                r.TopIndices = ReducedVoxels.Reduce(ax, ay, f.Dz, nv, ReducedVoxels.Position.Top);
                r.HasGeometry = true;
                // totalTops sizes the running set exactly, since each file's tops are appended
                // once.
                totalTops += r.TopIndices.Count;
            }

            if (onProgress != null) onProgress(0.10);  // geometry exported

            /* ── Running set (preallocated) ───────────────────────────── */
            double[] rsX = new double[totalTops], rsY = new double[totalTops], rsZ = new double[totalTops];
            int[] rsOwner = new int[totalTops];
            int rsCount = 0;

            /* ── Scratch for per-file evaluation (preallocated maximal) ─ */
            double[] xs = new double[totalTops + 1], ys = new double[totalTops + 1], zs = new double[totalTops + 1];
            // Scratch arrays have one extra slot for the voxel appended after its neighbours.
            // owner needs no extra slot because that slot's owner is never read.
            int[] owner = new int[Math.Max(totalTops, 1)];
            double[] clear = new double[totalTops + 1];
            ClearancePart[] zone = new ClearancePart[totalTops + 1];
            ClearanceScratch scratch = new ClearanceScratch();

            bool[] perFileFlags = new bool[n];           // per-file offender attribution
            // Attribution covers ClearancePart values 0 to 7. Any other value is dropped.
            bool[] partFlags = new bool[8];

            /* ── Sequential processing ─ */
            for (int seq = 0; seq < n; seq++)
            {
                FileRecord r = records[seq];
                CollisionFileResult result = results[r.InputPosition];

                /* ── Within-file pass (also serves the only file) ───── */
                /* The cross-file pass below never tests a file against ITSELF,
                 * so a file is also checked against its own earlier voxels. */
                double paddingDiameter = 0;
                if (r.HasGeometry)
                {
                    paddingDiameter = options.VoxelPaddingDiameterInMicrometer;
                    // A padding of zero or less is treated as zero.
                    if (paddingDiameter <= 0) paddingDiameter = 0;
                    CheckWithinFile(r, paddingDiameter, options, scratch, result);
                }

                // The first file, and any file reached while the running set is still empty, gets
                // only the within-file check.
                if (r.HasGeometry && seq > 0 && rsCount > 0)
                {
                    Array.Clear(perFileFlags, 0, perFileFlags.Length);
                    Array.Clear(partFlags, 0, partFlags.Length);
                    bool any = false;

                    foreach (int bi in r.BottomIndices)
                    {
                        double gx = r.AbsoluteX[bi], gy = r.AbsoluteY[bi], gz = r.AbsoluteZ[bi];

                        /* No early break: TopIndices is NOT globally sorted in Z. */
                        int m = 0;
                        for (int j = 0; j < rsCount; j++)
                        {
                            if (!(rsZ[j] > gz)) continue;       // inside or resting on — not a descent
                            owner[m] = j; xs[m] = rsX[j]; ys[m] = rsY[j]; zs[m] = rsZ[j]; m++;
                        }
                        if (m == 0) continue;

                        xs[m] = gx; ys[m] = gy; zs[m] = gz;   // appended last; its owner stays unread
                        // clear[j] below zero means candidate j breaks the clearance of the head
                        // descending onto the appended voxel. zone[j] gives the limiting part.
                        ClearanceModel.Evaluate(xs, ys, zs, m + 1, paddingDiameter,
                                                options.Consumable, scratch, clear, zone);

                        for (int j = 0; j < m; j++)
                        {
                            if (clear[j] < 0)
                            {
                                any = true;
                                // rsOwner holds sequence positions, so perFileFlags is indexed by
                                // sequence and mapped back to each file's Index below.
                                perFileFlags[rsOwner[owner[j]]] = true;
                                int zoneIndex = (int)zone[j];
                                if (zoneIndex >= 0 && zoneIndex < partFlags.Length) partFlags[zoneIndex] = true;
                            }
                        }
                    }

                    if (any)
                    {
                        result.Collided = true;
                        for (int p = 0; p < partFlags.Length; p++)
                            if (partFlags[p]) result.Parts.Add((ClearancePart)p);
                        for (int i = 0; i < n; i++)
                            if (perFileFlags[i]) result.Offenders.Add(records[i].File.Index);
                    }
                }

                /* Append TOP voxels to running set */
                if (r.HasGeometry)
                {
                    // Tops are appended only after the file is checked, so the cross-file pass
                    // never compares a file with itself.
                    foreach (int ti in r.TopIndices)
                    {
                        rsX[rsCount] = r.AbsoluteX[ti];
                        rsY[rsCount] = r.AbsoluteY[ti];
                        rsZ[rsCount] = r.AbsoluteZ[ti];
                        rsOwner[rsCount] = seq;   // sequence position of the owning file
                        rsCount++;
                    }
                }

                // Geometry takes the first 10% and each file an equal share of the rest. With n =
                // 4, after the second file this reports 0.10 + 0.90 × 2 / 4 = 0.55.
                if (onProgress != null) onProgress(0.10 + 0.90 * (seq + 1) / n);
            }

            return results;
        }


        /// <summary>
        /// The cross-file pass only ever compares a NEW file against EARLIER
        /// ones, so within-file clearance is verified here: for each voxel the
        /// set it has already printed is its neighbourhood, and the clearance
        /// model asks whether taller neighbouring material rises within a
        /// padding diameter of the head.  (5.4.17.3)
        /// </summary>
        private static void CheckWithinFile(FileRecord record, double diameter, CollisionOptions options,
                                            ClearanceScratch scratch, CollisionFileResult result)
        {
            double[] x = record.AbsoluteX, y = record.AbsoluteY, z = record.AbsoluteZ;
            int count = x.Length;
            if (count < 2) return;   // a single voxel can neighbour nothing

            // Dedup by XY, keeping the tallest Z seen so far at each spot.
            Dictionary<string, int> key = new Dictionary<string, int>(count);
            // bx, by and bz hold one entry per distinct exact XY seen so far, with its tallest Z.
            // A voxel is tested before it is added, so it never meets itself or later voxels.
            double[] bx = new double[count], by = new double[count], bz = new double[count];
            int unique = 0, nan = 0;
            double prefixMax = double.NegativeInfinity;

            double[] xs = new double[count + 1], ys = new double[count + 1], zs = new double[count + 1];
            double[] clear = new double[count + 1];
            ClearancePart[] zone = new ClearancePart[count + 1];
            bool[] partFlags = new bool[8];
            int hits = 0;

            for (int i = 0; i < count; i++)
            {
                double ax = x[i], ay = y[i], az = z[i];

                // Only earlier material taller than the voxel itself can block it.
                if (prefixMax > az)
                {
                    int n = 0;
                    for (int j = 0; j < unique; j++)
                    {
                        if (bz[j] > az)
                        {
                            xs[n] = bx[j];
                            ys[n] = by[j];
                            zs[n] = bz[j];
                            n++;
                        }
                    }

                    if (n > 0)
                    {
                        xs[n] = ax;
                        ys[n] = ay;
                        zs[n] = az;
                        ClearanceModel.Evaluate(xs, ys, zs, n + 1, diameter, options.Consumable, scratch, clear, zone);

                        bool hit = false;
                        for (int j = 0; j < n; j++)
                        {
                            if (clear[j] < 0)
                            {
                                hit = true;
                                int zoneIndex = (int)zone[j];
                                if (zoneIndex >= 0 && zoneIndex < partFlags.Length) partFlags[zoneIndex] = true;
                            }
                        }
                        if (hit)
                        {
                            // hits counts colliding voxels, not colliding neighbours.
                            hits++;
                            if (result.FirstSelfCollisionVoxel < 0) result.FirstSelfCollisionVoxel = i;
                        }
                    }
                }

                string k;
                // Each NaN coordinate gets its own key, so such voxels never merge with one
                // another.
                if (double.IsNaN(ax) || double.IsNaN(ay))
                    k = "\0nan" + (nan++);
                else
                    k = ax.ToString("R", CultureInfo.InvariantCulture) + "," + ay.ToString("R", CultureInfo.InvariantCulture);

                int pos;
                if (!key.TryGetValue(k, out pos))
                {
                    pos = unique++;
                    key.Add(k, pos);
                    bx[pos] = ax; by[pos] = ay;
                    bz[pos] = double.NegativeInfinity;
                }
                if (az > bz[pos]) bz[pos] = az;
                if (az > prefixMax) prefixMax = az;
            }

            result.SelfHitCount = hits;

            if (hits > 0)
            {
                result.SelfCollided = true;
                for (int p = 0; p < partFlags.Length; p++)
                    if (partFlags[p]) result.SelfParts.Add((ClearancePart)p);
            }
        }

        private static readonly Regex CounterPattern =
            new Regex(@"_No(\d{4})", RegexOptions.Compiled);

        /* ── Internal per-file record ──────────── */
        private sealed class FileRecord
        {
            public CollisionInputFile File;
            public int InputPosition;
            public bool HasGeometry;
            public double[] AbsoluteX, AbsoluteY, AbsoluteZ;
            public IList<int> BottomIndices, TopIndices;
        }
    }
}
