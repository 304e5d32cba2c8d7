/*
 * Approximates the error function as a fifth-degree polynomial in t = 1/(1 + a·x) scaled by
 * exp(-x²).
 */
using System;
using Telvanex.MathLibInterface;

namespace Telvanex.MathLib
{
    public class MathLib : IMathLib
    {
        public double Erf(double x)
        {
            if (x < 0.0)
            {
                // Because erf is odd, the polynomial only ever sees non-negative x; Erf(-0.5)
                // returns -Erf(0.5).
                return -Erf(-x);
            }
            else
            {
                // constants
                double a = 0.3275911;
                double b = 0.254829592;
                double c = -0.284496736;
                double d = 1.421413741;
                double e = -1.453152027;
                double f = 1.061405429;

                // precompute terms
                double t = 1.0 / (1 + a * x);
                double t2 = t * t;
                double t3 = t * t2;
                double t4 = t * t3;
                double t5 = t * t4;

                // At x = 0, t = 1 and b through f sum to nearly 1, so the result is about 0.
                return 1.0 - (b * t + c * t2 + d * t3 + e * t4 + f * t5) * Math.Pow(Math.E, -x * x);
            }
        }
    }
}
