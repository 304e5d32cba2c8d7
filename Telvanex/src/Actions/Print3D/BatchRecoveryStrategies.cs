/*
 * Lists four batch recovery strategies, from aborting to rethrowing the last exception.
 */
namespace Telvanex.Actions.Print3D
{
    public enum BatchRecoveryStrategies
    {
        Abort,
        Pause,
        Continue,
        ThrowLastException
    }
}
