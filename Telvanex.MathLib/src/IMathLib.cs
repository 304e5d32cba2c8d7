/*
 * Declares a math interface with one member, the error function of a double.
 */
namespace Telvanex.MathLibInterface
{
    public interface IMathLib
    {
        double Erf(double x);
    }
}
