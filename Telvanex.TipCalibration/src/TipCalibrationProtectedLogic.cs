/*
 * Maps an ink id and a value v1 to two cubic-polynomial values, V2 and V3, and feeds them, with a
 * linear map of p and MathLib's Erf, into the curve F2. Built-in inks use fixed coefficients. Ink
 * id 0 reads its coefficients from dev/CustomInk.txt on every call. Vzd separately turns pressures
 * into volume, Vz and diameter arrays. The only shared state is the MathLib instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.MathLib;
using System.IO;
using System.Globalization;

namespace Telvanex.TipCalibration
{
    /// <summary>
    /// هسته اصلی برای کالیبراسیون نوک
    /// </summary>
    public class TipCalibrationProtectedLogic
    {
        readonly MathLib.MathLib _mathLib;
        public TipCalibrationProtectedLogic()
        {
            _mathLib = new MathLib.MathLib();
        }

        #region Private Tools

        /// <summary>
        /// Expects exactly four comma-separated numbers, highest power first, parsed with the
        /// invariant culture; any other count gives 0, and a bad number throws.
        /// </summary>
        double EvaluatePolynomial(string coefficientLine, double v1)
        {
            var coefficients = coefficientLine.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            if (coefficients.Length != 4)
                return 0;

            return double.Parse(coefficients[0], CultureInfo.InvariantCulture) * v1 * v1 * v1 +
                   double.Parse(coefficients[1], CultureInfo.InvariantCulture) * v1 * v1 +
                   double.Parse(coefficients[2], CultureInfo.InvariantCulture) * v1 +
                   double.Parse(coefficients[3], CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The path is relative to the working directory. Lines are "key:coefficients". The first
        /// line whose key matches wins, but any line that does not split into exactly two parts
        /// ends the search with 0. Any exception, including a missing file or a parse error in
        /// EvaluatePolynomial, also yields 0.
        /// </summary>
        double CustomValue(string key, double v1)
        {
            try
            {
                var path = Path.Combine("dev", "CustomInk.txt");
                var lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    var pair = lines[i].Split(new[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                    if (pair.Length != 2)
                        return 0;

                    if (pair[0] == key)
                        return EvaluatePolynomial(pair[1], v1);
                }

                return 0;
            }
            catch
            {
                return 0;
            }
        }

        #endregion

        #region Public Methods

        const int CustomInkId = 0;
        const int CopperStdInkId = 1;
        const int CopperBrightInkId = 2;
        const int GoldStdInkId = 3;

        /// <summary>
        /// Unknown ink ids give 0. Example: for CopperStdInkId at v1 = 1, the result is -0.0303 +
        /// 0.8776 - 1.0937 + 0.6813 = 0.4349.
        /// </summary>
        public double V2(int inkId, double v1)
        {
            switch (inkId)
            {
                case CustomInkId:
                    return CustomValue("p2", v1);

                case CopperStdInkId:
                    return -0.0303 * v1 * v1 * v1 + 0.8776 * v1 * v1 - 1.0937 * v1 + 0.6813;

                case CopperBrightInkId:
                    return 0.7987 * v1 * v1 * v1 - 0.784 * v1 * v1 + 0.0054 * v1 + 0.4417;

                case GoldStdInkId:
                    return -0.1315 * v1 * v1 * v1 + 0.3250 * v1 * v1 - 0.2808 * v1 + 0.5321;

                default:
                    return 0;
            }
        }

        public double V3(int inkId, double v1)
        {
            switch (inkId)
            {
                case CustomInkId:
                    return CustomValue("p3", v1);

                case CopperStdInkId:
                    return -0.0678 * v1 * v1 * v1 + 0.0655 * v1 * v1 - 0.1871 * v1 - 0.8349;

                case CopperBrightInkId:
                    return -0.9462 * v1 * v1 * v1 + 1.8381 * v1 * v1 - 1.3662 * v1 - 0.5761;

                case GoldStdInkId:
                    return 0.4726 * v1 * v1 * v1 - 0.3013 * v1 * v1 - 0.8511 * v1 - 0.712;

                default:
                    return 0;
            }
        }

        /// <summary>
        /// c needs at least two entries, and the output has one value per entry of p. V2 and V3 are
        /// recomputed for each element, so custom ink reads the file on every pass.
        /// </summary>
        public double[] F2(int inkId, double[] c, double[] p, double v1)
        {
            var output = new double[p.Length];

            for (int i = 0; i < p.Length; i++)
            {
                double v = c[0] * p[i] + c[1];
                // A negative v skips Math.Pow and uses Erf(V3) alone, as if the power term were 0.
                if (v >= 0)
                    output[i] = v1 * (_mathLib.Erf(Math.Pow(v, V2(inkId, v1)) + V3(inkId, v1)) + 1);
                else
                    output[i] = v1 * (_mathLib.Erf(V3(inkId, v1)) + 1);
            }

            return output;
        }

        public double Volume(double pressure, double[] calibrationValue)
        {
            return calibrationValue[0] * pressure + calibrationValue[1];
        }

        /// <summary>
        /// calibrationValue needs at least five entries: [0] and [1] for the linear volume, then
        /// [2] to [4] for Vz.
        /// </summary>
        public double[][] Vzd(double[] calibrationValue, double[] pressure)
        {
            var Vx = new List<double>();
            var Vz = new List<double>();
            var d = new List<double>();

            for (int i = 0; i < pressure.Length; i++)
            {
                Vx.Add(Volume(pressure[i], calibrationValue));
                Vz.Add(calibrationValue[2] * (_mathLib.Erf(Math.Pow(Vx[i], calibrationValue[3]) + calibrationValue[4]) + 1));
                // The diameter is that of a circle whose area is Vx / Vz, since π·d²/4 = Vx / Vz.
                d.Add(Math.Sqrt(4 * Vx[i] / (Math.PI * Vz[i])));
            }

            // Returns the rows Vx, Vz and d, each the same length as pressure.
            return new[] { Vx.ToArray(), Vz.ToArray(), d.ToArray() };
        }

        #endregion
    }
}
