/*
 * Holds the fixed name of the single-instance mutex.
 */
namespace Telvanex.Shared;

public class MutexNames
{
    public const string SingleInstanceMutexName = "EC91FEB8-29F5-4D98-9BF5-898FBFD23B86";
}
