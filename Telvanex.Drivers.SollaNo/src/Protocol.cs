/*
 * Declares a Protocol class with no members beyond a parameterless constructor.
 */
namespace Telvanex.Drivers.SollaNo {
    public class Protocol
    {
        public Protocol() { }
    }
}
