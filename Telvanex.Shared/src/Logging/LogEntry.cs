/*
 * Timestamped log messages; the collapsible kind nests child entries.
 */
namespace Telvanex.Shared.Logging;
public class LogEntry
{
    public DateTime DateTime { get; set; }
    public string? Message { get; set; }
}

public class CollapsibleLogEntry : LogEntry
{
    public List<LogEntry>? Contents { get; set; }
}
