// Stand-in for the native C++ curve analyser that the original CurveAnalysisAPI wrapped (it is not in the tree).
// A plain managed version of what its callers need: force-curve views, sensitivity fit, adhesion, scaling to
// pixels, special points and offset lines, and thermal tuning (spectra, resonance fit, Sader spring constant).
using System.Numerics;

namespace CurveAnalysisAPI
{
    internal enum CurveView
    {
        TimeZ,
        TimeV,
        Raw,
        Real,
        Roll,
        Sens,
        Sweep
    }

    internal class ThermalAnalysis
    {
        internal List<SharpPhase> Spectra = new List<SharpPhase>();
        internal SharpPhase Averaged;
        internal SharpPhase Corrected;
        internal SharpPhase Fit;
        internal SharpMetaData Meta = new SharpMetaData();
        /// <summary> Indices into the corrected spectrum of the peak and of its half-maximum points; -1 when no fit. </summary>
        internal int Peak = -1, Lo, Hi;
    }

    internal static class CurveEngine
    {
        // Phase names and refinements the program looks for.
        internal const string Approach = "Approach";
        internal const string Retract = "Retract";
        internal const string Spectrum = "Probe spectrum";
        internal const string NoiseCorrection = "Noise correction";
        internal const string FitPeak = "Sader model";
        internal const string FreqAveraged = "Fourier and averaged";
        internal const string LorentzFit = "Lorentz fit";

        internal static CurveView ViewOf(CalcOptions o)
        {
            if ((o & (CalcOptions.TimeZForces | CalcOptions.SubSampZ)) != 0) return CurveView.TimeZ;
            if ((o & (CalcOptions.TimeVDeflection | CalcOptions.SubSampV)) != 0) return CurveView.TimeV;
            if ((o & (CalcOptions.Sweeping | CalcOptions.NoiseCorrect)) != 0) return CurveView.Sweep;
            return (o & CalcOptions.SubSampReal) != 0 ? CurveView.Real : CurveView.Raw;
        }

        internal static IEnumerable<CurveView> ViewsOf(CalcOptions o)
        {
            if ((o & (CalcOptions.TimeZForces | CalcOptions.SubSampZ)) != 0) yield return CurveView.TimeZ;
            if ((o & (CalcOptions.TimeVDeflection | CalcOptions.SubSampV)) != 0) yield return CurveView.TimeV;
            if ((o & (CalcOptions.SubSampRaw | CalcOptions.PlotCurve)) != 0) yield return CurveView.Raw;
            if ((o & CalcOptions.SubSampReal) != 0) yield return CurveView.Real;
            if ((o & CalcOptions.SubSampRoll) != 0) yield return CurveView.Roll;
            if ((o & CalcOptions.Sens) != 0) yield return CurveView.Sens;
            if ((o & (CalcOptions.Sweeping | CalcOptions.NoiseCorrect)) != 0) yield return CurveView.Sweep;
        }

        internal static List<SharpPhase> Target(SubSampledCurves s, CurveView view) => view switch
        {
            CurveView.TimeZ => s.SubSampTimeZ,
            CurveView.TimeV => s.SubSampTimeV,
            CurveView.Real => s.SubSampReal,
            CurveView.Roll => s.SubSampRoll,
            CurveView.Sens => s.SubSampSens,
            CurveView.Sweep => s.SubSampSweep,
            _ => s.SubSampRaw
        };

        /// <summary>
        /// Horizontal and vertical values of each curve of a view (SI: s, m, V). Real shifts the height by the
        /// deflection from each phase's free-cantilever offset times the sensitivity (m/V).
        /// </summary>
        internal static List<(SharpPhase, List<double>, List<double>)> Curves(List<SharpPhase> phases, CurveView view, ThermalAnalysis thermal, SharpMetaData meta)
        {
            if (view == CurveView.Sweep)
            {
                return thermal == null ? new() : new[] { thermal.Averaged, thermal.Corrected, thermal.Fit }.Select(p => (p, p.tValues, p.yValues)).ToList();
            }
            if (view == CurveView.Sens)
            {
                SharpPhase fwd = phases.FirstOrDefault(p => p.phaseName == Approach && p.yValues.Count > 2);
                var line = fwd == null ? null : FitLine(fwd, meta.sharpOffsetF ?? fwd.yValues[0]);
                return line == null ? new() : new() { (new SharpPhase { phaseName = fwd.phaseName }, line.Value.x, line.Value.x.Select(x => line.Value.a + line.Value.b * x).ToList()) };
            }
            return phases.Select(p => view switch
            {
                CurveView.TimeZ => (p, p.tValues, p.xValues),
                CurveView.TimeV => (p, p.tValues, p.yValues),
                CurveView.Real when meta.sharpSensitivity > 0 => (p, Corrected(p, meta), p.yValues),
                CurveView.Roll => (p, Rolling(p.xValues), Rolling(p.yValues)),
                _ => (p, p.xValues, p.yValues)
            }).ToList();
        }

        private static List<double> Corrected(SharpPhase p, SharpMetaData meta)
        {
            double offset = (p.phaseName == Retract ? meta.sharpOffsetB : meta.sharpOffsetF) ?? 0.0;
            return p.xValues.Select((x, i) => x + (p.yValues[i] - offset) * meta.sharpSensitivity.Value).ToList();
        }

        internal static IEnumerable<SharpPhase> Spec(List<SharpPhase> phases, CalcOptions options, SharpMetaData meta, double? springConstant)
        {
            if (options.HasFlag(CalcOptions.Psi))
            {
                return phases;
            }
            if (!(meta.sharpSensitivity > 0) || (options.HasFlag(CalcOptions.Adhesion) && !springConstant.HasValue))
            {
                return Enumerable.Empty<SharpPhase>();
            }
            double factor = meta.sharpSensitivity.Value * (options.HasFlag(CalcOptions.Adhesion) ? springConstant.Value : 1.0);
            return phases.Select(p =>
            {
                double offset = (p.phaseName == Retract ? meta.sharpOffsetB : meta.sharpOffsetF) ?? 0.0;
                return Phase(p.phaseName, p.description, p.sampRateT, p.tValues, p.yValues.Select(y => (y - offset) * factor), Corrected(p, meta));
            });
        }

        internal static BetaPlotRanges Bounds(List<(SharpPhase, List<double> h, List<double> v)> curves, string xUnit, string yUnit)
        {
            BetaPlotRanges r = new BetaPlotRanges(xUnit, yUnit);
            foreach (var c in curves.Where(c => c.h.Count > 0 && c.v.Count > 0))
            {
                r.PlotXmin = Math.Min(r.PlotXmin ?? double.MaxValue, c.h.Min());
                r.PlotXmax = Math.Max(r.PlotXmax ?? double.MinValue, c.h.Max());
                r.PlotYmin = Math.Min(r.PlotYmin ?? double.MaxValue, c.v.Min());
                r.PlotYmax = Math.Max(r.PlotYmax ?? double.MinValue, c.v.Max());
            }
            return r;
        }

        /// <summary>
        /// Maps a curve into pixels (y counts upwards from the bottom), dropping points that fall on the same
        /// pixel as the point kept before them.
        /// </summary>
        internal static SharpPhase ToPixels((SharpPhase src, List<double> h, List<double> v) c, BetaPlotRanges r, uint width, uint height, CurveView view)
        {
            SharpPhase p = new SharpPhase { phaseName = c.src.phaseName, description = c.src.description, refinement = c.src.refinement, sampRateT = c.src.sampRateT, sampRateX = c.src.sampRateX, sampRateY = c.src.sampRateY };
            List<double> hOut = view is CurveView.Raw or CurveView.Real or CurveView.Roll or CurveView.Sens ? p.xValues : p.tValues;
            List<double> vOut = view == CurveView.TimeZ ? p.xValues : p.yValues;
            for (int i = 0; i < Math.Min(c.h.Count, c.v.Count); i++)
            {
                (double px, double py) = Pixel(c.h[i], c.v[i], r, width, height);
                if (hOut.Count == 0 || px != hOut[^1] || py != vOut[^1])
                {
                    hOut.Add(px);
                    vOut.Add(py);
                }
            }
            return p;
        }

        /// <summary> One value pair in pixels of a width x height area showing the range r (y upwards). </summary>
        internal static (double x, double y) Pixel(double h, double v, BetaPlotRanges r, uint width, uint height)
        {
            double sx = width / Math.Max(r.PlotXmax.Value - r.PlotXmin.Value, double.Epsilon);
            double sy = height / Math.Max(r.PlotYmax.Value - r.PlotYmin.Value, double.Epsilon);
            return (Math.Round((h - r.PlotXmin.Value) * sx), Math.Round((v - r.PlotYmin.Value) * sy));
        }

        /// <summary>
        /// Special points of a view's curves, in the view's range: on the position-corrected force curve the start
        /// of the sensitivity fit (approach) and the adhesion start, largest adhesion and detachment (retract); on
        /// the sweep the resonance peak and its half-maximum points. The raw pixels map the recorded height.
        /// </summary>
        internal static List<SharpPoint> Points(List<(SharpPhase p, List<double> h, List<double> v)> curves, CurveView view, ThermalAnalysis thermal, SharpMetaData meta, BetaPlotRanges r, uint width, uint height)
        {
            List<SharpPoint> points = new List<SharpPoint>();
            void Add(string name, string description, (SharpPhase p, List<double> h, List<double> v) c, int i, double xRaw)
            {
                (double x, double y) real = Pixel(c.h[i], c.v[i], r, width, height), raw = Pixel(xRaw, c.v[i], r, width, height);
                points.Add(new SharpPoint { name = name, description = description, context = c.p.phaseName, index = i, Xreal = c.h[i], Yreal = c.v[i],
                    pixelXreal = (int)real.x, pixelYreal = (int)real.y, pixelXraw = (int)raw.x, pixelYraw = (int)raw.y, initialized = true, successfullyDetermined = true });
            }
            if (view == CurveView.Real)
            {
                var fwd = curves.FirstOrDefault(c => c.p.phaseName == Approach && c.v.Count > 2);
                var bwd = curves.FirstOrDefault(c => c.p.phaseName == Retract && c.v.Count > 2);
                if (fwd.p != null && meta.sharpOffsetF.HasValue)
                {
                    double limit = FitLimit(fwd.p, meta.sharpOffsetF.Value);
                    int i = fwd.v.FindIndex(y => y > limit);
                    if (i >= 0) Add("Sensitivity fit start", "First approach point of the contact part the sensitivity is fitted to", fwd, i, fwd.p.xValues[i]);
                }
                var dip = bwd.p != null && meta.sharpOffsetB.HasValue ? AdhesionIndices(bwd.p.yValues, meta.sharpOffsetB.Value) : null;
                if (dip.HasValue)
                {
                    Add("Adhesion start", "Last retract point at the offset before the adhesion dip", bwd, dip.Value.start, bwd.p.xValues[dip.Value.start]);
                    Add("Maximum adhesion", "Retract point of the largest adhesion force", bwd, dip.Value.min, bwd.p.xValues[dip.Value.min]);
                    Add("Detachment", "First retract point back at the offset after the adhesion dip", bwd, dip.Value.end, bwd.p.xValues[dip.Value.end]);
                }
            }
            else if (view == CurveView.Sweep && thermal != null && thermal.Peak >= 0)
            {
                var corrected = curves.First(c => c.p == thermal.Corrected);
                Add("Resonance", "Peak of the noise-corrected spectrum", corrected, thermal.Peak, corrected.h[thermal.Peak]);
                Add("Lower half maximum", "Half of the peak's power below the resonance", corrected, thermal.Lo, corrected.h[thermal.Lo]);
                Add("Upper half maximum", "Half of the peak's power above the resonance", corrected, thermal.Hi, corrected.h[thermal.Hi]);
            }
            return points;
        }

        /// <summary>
        /// Force-curve values: offsets of approach and retract, the sensitivity (the given one, or the slope of
        /// the approach contact part when Sens is asked for or none is given) and, with a spring constant, adhesion.
        /// </summary>
        internal static SharpMetaData Analyse(List<SharpPhase> phases, CalcOptions options, double? sensitivity, double? springConstant)
        {
            SharpMetaData meta = new SharpMetaData();
            SharpPhase fwd = phases.FirstOrDefault(p => p.phaseName == Approach && p.yValues.Count > 2);
            SharpPhase bwd = phases.FirstOrDefault(p => p.phaseName == Retract && p.yValues.Count > 2);
            if (fwd == null || bwd == null)
            {
                return meta;
            }
            meta.sharpOffsetF = fwd.yValues.Take(Math.Max(1, fwd.yValues.Count / 5)).Average();
            meta.sharpOffsetB = bwd.yValues.Skip(bwd.yValues.Count - Math.Max(1, bwd.yValues.Count / 5)).Average();
            meta.sharpSensitivity = options.HasFlag(CalcOptions.Sens) || !sensitivity.HasValue ? FitSensitivity(fwd, meta.sharpOffsetF.Value) : sensitivity;
            if (springConstant.HasValue && meta.sharpSensitivity > 0)
            {
                Adhesion(bwd, meta, springConstant.Value);
            }
            return meta;
        }

        /// <summary>
        /// Sensitivity (m/V): 1 / |dy/dx| of the approach contact part.
        /// </summary>
        private static double? FitSensitivity(SharpPhase fwd, double offset)
        {
            var line = FitLine(fwd, offset);
            return line.HasValue && line.Value.b != 0 ? 1.0 / Math.Abs(line.Value.b) : null;
        }

        /// <summary>
        /// Straight line y = a + b x through the approach points more than 30 % of the rise above the offset.
        /// </summary>
        private static (double a, double b, List<double> x)? FitLine(SharpPhase fwd, double offset)
        {
            double limit = FitLimit(fwd, offset);
            var pts = fwd.xValues.Zip(fwd.yValues).Where(p => p.Second > limit).ToList();
            double mx = pts.Count > 0 ? pts.Average(p => p.First) : 0, my = pts.Count > 0 ? pts.Average(p => p.Second) : 0;
            double sxx = pts.Sum(p => (p.First - mx) * (p.First - mx));
            if (pts.Count < 3 || sxx <= 0)
            {
                return null;
            }
            double b = pts.Sum(p => (p.First - mx) * (p.Second - my)) / sxx;
            return (my - b * mx, b, pts.Select(p => p.First).ToList());
        }

        private static double FitLimit(SharpPhase fwd, double offset) => offset + 0.3 * (fwd.yValues.Max() - offset);

        /// <summary> Mean over the sample and up to two neighbours on each side. </summary>
        private static List<double> Rolling(List<double> v) =>
            v.Select((_, i) => v.Skip(Math.Max(0, i - 2)).Take(Math.Min(i, 2) + 3).Average()).ToList();

        /// <summary>
        /// Amplitude spectra (unit/sqrt(Hz)) of the height (TimeZ) or deflection (TimeV) of each phase.
        /// </summary>
        internal static List<(SharpPhase, List<double>, List<double>)> Fourier(List<SharpPhase> phases, CurveView view)
        {
            return phases.Where(p => p.tValues.Count >= 4 && p.sampRateT > 0).Select(p =>
            {
                int n = 1 << (int)Math.Log2(p.tValues.Count);
                List<double> f = Enumerable.Range(1, n / 2 - 1).Select(k => k * p.sampRateT / n).ToList();
                return (p, f, Psd(view == CurveView.TimeZ ? p.xValues : p.yValues, n, p.sampRateT).Select(Math.Sqrt).ToList());
            }).ToList();
        }

        /// <summary>
        /// Adhesion of the retract curve below its offset: largest force (N), distance from that point to the
        /// detachment (m) and the work of the force along the whole dip (J).
        /// </summary>
        private static void Adhesion(SharpPhase bwd, SharpMetaData meta, double springConstant)
        {
            List<double> x = bwd.xValues, y = bwd.yValues;
            double offset = meta.sharpOffsetB.Value;
            if (AdhesionIndices(y, offset) is not (int start, int min, int end))
            {
                return;
            }
            Func<int, double> force = i => Math.Max(0.0, springConstant * (offset - y[i]) * meta.sharpSensitivity.Value);
            double energy = 0.0;
            for (int i = start; i < end; i++)
            {
                energy += 0.5 * (force(i) + force(i + 1)) * Math.Abs(x[i + 1] - x[i]);
            }
            meta.sharpAdhesionForce = force(min);
            meta.sharpAdhesionInterval = Math.Abs(x[end] - x[min]);
            meta.sharpAdhesionEnergy = energy;
        }

        /// <summary>
        /// The dip of the retract deflection below its offset: the last point at the offset before it, its lowest
        /// point and the first point back at the offset after it; null without a dip.
        /// </summary>
        private static (int start, int min, int end)? AdhesionIndices(List<double> y, double offset)
        {
            int min = y.IndexOf(y.Min());
            if (y[min] >= offset)
            {
                return null;
            }
            int start = min, end = min;
            while (start > 0 && y[start] < offset) start--;
            while (end < y.Count - 1 && y[end] < offset) end++;
            return (start, min, end);
        }

        /// <summary>
        /// Power spectra of the samples (shown as amplitude, V/sqrt(Hz)), their average, the average less its
        /// white-noise floor, a fit of the damped harmonic oscillator's spectrum over a floor to the average's full
        /// resolution round its peak, and the spring constant of the Sader model.
        /// </summary>
        internal static ThermalAnalysis Thermal(List<SharpPhase> phases, SharpTuningParameters parameters)
        {
            List<SharpPhase> samples = phases.Where(p => p.yValues.Count > 3 && p.sampRateY > 0).ToList();
            if (samples.Count == 0)
            {
                throw new InvalidOperationException("No thermal samples loaded.");
            }
            int n = 1 << (int)Math.Log2(samples.Min(p => p.yValues.Count));
            double rate = samples[0].sampRateY;
            double[] freq = Enumerable.Range(1, n / 2 - 1).Select(k => k * rate / n).ToArray();
            ThermalAnalysis t = new ThermalAnalysis();
            double[] sum = new double[freq.Length];
            foreach (SharpPhase s in samples)
            {
                double[] psd = Psd(s.yValues, n, s.sampRateY);
                for (int k = 0; k < sum.Length; k++) sum[k] += psd[k] / samples.Count;
                t.Spectra.Add(Phase(s.phaseName, null, s.sampRateT, freq, psd.Select(Math.Sqrt)));
            }
            int m = Math.Max(1, freq.Length / 1024);
            double[] f = Blocks(freq, m), avg = Blocks(sum, m);
            double floor = avg.Skip(avg.Length / 2).OrderBy(v => v).ElementAt(avg.Length / 4);
            double[] corr = avg.Select(v => Math.Max(v - floor, 0.0)).ToArray();
            t.Averaged = Phase(Spectrum, FreqAveraged, rate, f, avg.Select(Math.Sqrt));
            t.Corrected = Phase(NoiseCorrection, FreqAveraged, rate, f, corr.Select(Math.Sqrt));
            t.Fit = Phase(FitPeak, LorentzFit, rate, Array.Empty<double>(), Array.Empty<double>());

            int peak = Array.IndexOf(corr, corr.Skip(2).Max());
            int lo = peak, hi = peak;
            while (lo > 0 && corr[lo] > corr[peak] / 2) lo--;
            while (hi < corr.Length - 1 && corr[hi] > corr[peak] / 2) hi++;
            if (corr[peak] <= 0 || corr[lo] > corr[peak] / 2 || corr[hi] > corr[peak] / 2 || hi - lo < 2)
            {
                return t;
            }
            // The fit round the blocks' peak is a resonance only when two frequency steps wide and ten times over its floor.
            (double f0, double q, double noise, double h) = Resonance(freq, sum, f[peak], f[peak] / (f[hi] - f[lo]));
            if (f0 / q < 2 * rate / n || !(h > 10 * noise))
            {
                return t;
            }
            t.Fit = Phase(FitPeak, LorentzFit, rate, f, Blocks(freq.Select(x => h * Shape(x, f0, q)).ToArray(), m).Select(Math.Sqrt));
            t.Meta.sharpResonantFreq = f0;
            t.Meta.sharpQualityFactor = q;
            t.Meta.sharpSpringConstant = Sader(parameters, f0, q);
            (t.Peak, t.Lo, t.Hi) = (peak, lo, hi);
            return t;
        }

        /// <summary>
        /// Weighted least-squares fit of floor + h Shape(f, f0, q) to the power spectrum within ten estimated widths
        /// of the estimated resonance: floor and h solved for each f0 and q of a grid that narrows round its best
        /// point, each step weighting by the inverse square of the step before's fit (a spectrum scatters in proportion).
        /// </summary>
        private static (double f0, double q, double floor, double h) Resonance(double[] freq, double[] psd, double f0, double q)
        {
            int[] bins = Enumerable.Range(0, freq.Length).Where(k => Math.Abs(freq[k] - f0) < 10 * f0 / q).ToArray();
            (double f0, double q, double floor, double h) fit = (f0, q, 0, 0);
            for (double sf = 1 / q, sq = 1.5; sq > 1e-3; sf /= 2, sq /= 2)
            {
                var c = fit;
                double[] w = bins.Select(k => c.h > 0 ? 1 / Math.Pow(Math.Abs(c.floor) + c.h * Shape(freq[k], c.f0, c.q), 2) : 1).ToArray();
                double best = double.MinValue, sw = w.Sum(), sp = bins.Select((k, b) => w[b] * psd[k]).Sum();
                for (int i = -4; i <= 4; i++)
                {
                    for (int j = -4; j <= 4; j++)
                    {
                        double fi = c.f0 * Math.Exp(sf * i / 4), qj = c.q * Math.Exp(sq * j / 4), sg = 0, sgg = 0, sgp = 0;
                        for (int b = 0; b < bins.Length; b++)
                        {
                            double g = Shape(freq[bins[b]], fi, qj);
                            sg += w[b] * g;
                            sgg += w[b] * g * g;
                            sgp += w[b] * g * psd[bins[b]];
                        }
                        double h = (sw * sgp - sg * sp) / (sw * sgg - sg * sg), floor = (sp - h * sg) / sw;
                        // The weighted sum of squared residuals is the weighted sum of psd² less this.
                        if (h > 0 && floor * sp + h * sgp > best)
                        {
                            best = floor * sp + h * sgp;
                            fit = (fi, qj, floor, h);
                        }
                    }
                }
            }
            return fit;
        }

        /// <summary> Power spectrum of a damped harmonic oscillator over that at its resonance f0: 1 at f0. </summary>
        private static double Shape(double f, double f0, double q)
        {
            double d = f0 * f0 - f * f, e = f * f0 / q, p = f0 * f0 / q;
            return p * p / (d * d + e * e);
        }

        private static SharpPhase Phase(string name, string refinement, double rate, IEnumerable<double> t, IEnumerable<double> y, IEnumerable<double> x = null)
        {
            SharpPhase p = new SharpPhase { phaseName = name, refinement = refinement, sampRateT = rate, sampRateX = rate, sampRateY = rate };
            p.tValues.AddRange(t);
            p.xValues.AddRange(x ?? Enumerable.Empty<double>());
            p.yValues.AddRange(y);
            return p;
        }

        private static double[] Blocks(double[] v, int m) => Enumerable.Range(0, v.Length / m).Select(i => v.Skip(i * m).Take(m).Average()).ToArray();

        /// <summary>
        /// One-sided power spectral density (unit²/Hz) of the first n values (n a power of two), bins 1 .. n/2-1.
        /// </summary>
        private static double[] Psd(List<double> values, int n, double rate)
        {
            double mean = values.Take(n).Average();
            Complex[] a = values.Take(n).Select(v => new Complex(v - mean, 0)).ToArray();
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) (a[i], a[j]) = (a[j], a[i]);
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                Complex w = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
                for (int i = 0; i < n; i += len)
                {
                    Complex wk = Complex.One;
                    for (int k = 0; k < len / 2; k++, wk *= w)
                    {
                        Complex u = a[i + k], v = a[i + k + len / 2] * wk;
                        a[i + k] = u + v;
                        a[i + k + len / 2] = u - v;
                    }
                }
            }
            return Enumerable.Range(1, n / 2 - 1).Select(k => 2 * a[k].Magnitude * a[k].Magnitude / (rate * n)).ToArray();
        }

        /// <summary>
        /// Sader's method for a rectangular beam: k = 0.1906 ρ b² L Q Γi(Re) ω². No value in vacuum.
        /// </summary>
        private static double? Sader(SharpTuningParameters p, double f0, double q)
        {
            double rho, eta;
            switch (p.environment)
            {
                case SharpTuningEnvironment.Air:
                    rho = p.pressure * 0.028964 / (8.314462 * p.temperature);
                    eta = 1.716e-5 * Math.Pow(p.temperature / 273.15, 1.5) * (273.15 + 110.4) / (p.temperature + 110.4);
                    break;
                case SharpTuningEnvironment.Water:
                    rho = 997.0;
                    eta = 8.9e-4;
                    break;
                default:
                    return null;
            }
            double w = 2 * Math.PI * f0, b = p.width;
            double re = rho * w * b * b / (4 * eta), tau = Math.Log10(re);
            Complex omega = new Complex(
                (0.91324 - 0.48274 * tau + 0.46842 * tau * tau - 0.12886 * Math.Pow(tau, 3) + 0.044055 * Math.Pow(tau, 4) - 0.0035117 * Math.Pow(tau, 5) + 0.00069085 * Math.Pow(tau, 6))
                / (1 - 0.56964 * tau + 0.48690 * tau * tau - 0.13444 * Math.Pow(tau, 3) + 0.045155 * Math.Pow(tau, 4) - 0.0035862 * Math.Pow(tau, 5) + 0.00069085 * Math.Pow(tau, 6)),
                (-0.024134 - 0.029256 * tau + 0.016294 * tau * tau - 0.00010961 * Math.Pow(tau, 3) + 0.000064577 * Math.Pow(tau, 4) - 0.000044510 * Math.Pow(tau, 5))
                / (1 - 0.59702 * tau + 0.55182 * tau * tau - 0.18357 * Math.Pow(tau, 3) + 0.079156 * Math.Pow(tau, 4) - 0.014369 * Math.Pow(tau, 5) + 0.0028361 * Math.Pow(tau, 6)));
            // Circular-beam hydrodynamic function; K1/K0 by the large-argument expansion of the Bessel functions.
            Complex s = Complex.Sqrt(Complex.ImaginaryOne * re), z = -Complex.ImaginaryOne * s;
            Complex ratio = (1 + 3 / (8 * z) - 15 / (128 * z * z)) / (1 - 1 / (8 * z) + 9 / (128 * z * z));
            Complex gamma = omega * (1 + 4 * Complex.ImaginaryOne * ratio / s);
            return 0.1906 * rho * b * b * p.length * q * gamma.Imaginary * w * w;
        }
    }
}
