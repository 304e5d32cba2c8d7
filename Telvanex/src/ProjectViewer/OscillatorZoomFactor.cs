/*
 * Zoom factors whose values equal the multiplier; Adaptive is an alias sharing Auto's zero.
 */
namespace Telvanex.ProjectViewer
{
    public enum OscillatorZoomFactor
    {
        Auto = 0,
        Adaptive = Auto,
         
        X1 = 1,
        X2 = 2,
        X5 = 5,
        X10 = 10,
        X20 = 20,
        X50 = 50
    }
}
