/*
 * Three severity levels with values 0 to 2: Info, Warning, Error.
 */
namespace Telvanex.StatusManager
{
    public enum ErrorSeverityLevels
    {
        Info,
        Warning,
        Error
    }
}
