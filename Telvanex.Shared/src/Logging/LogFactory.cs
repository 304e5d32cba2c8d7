/*
 * Chooses which ILog implementation each named logger gets, based on a settings file.
 * LogFactoryInit reads name;code lines from SettingsLogging.txt and sorts names into file, view or
 * no-logger lists. It also lets the log viewer collection be used across threads under _Lock.
 * GetLogger then consults those lists and passes that same lock to view and universal loggers.
 */
using System.IO;
using log4net;

namespace Telvanex.Shared.Logging;
public static class LogFactory
{
    private static IList<string> UseFileLogger = new List<string>();
    private static IList<string> UseViewLogger = new List<string>();
    private static IList<string> UseNoLogger = new List<string>();
    private static object _Lock = new object();

    public static void LogFactoryInit()
    {
        UseFileLogger = new List<string>();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvanex", "CAPA");

        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string Path2SettingsLogging = Path.Combine(dir, @"SettingsLogging.txt");

        // A missing settings file is created empty, so a first run reads no lines and all loggers
        // default to universal.
        if (!File.Exists(Path2SettingsLogging))
        {
            using var fs = File.Create(Path2SettingsLogging);
        }

        var lines = File.ReadAllLines(Path2SettingsLogging);
        foreach (var line in lines)
        {
            string[] fields = line.Split(";");
            // Lines without ';' are skipped, and codes other than 0, 1 or 2 are ignored.
            if (fields.Length > 1)
            {
                if (fields[1] == "0")
                {
                    UseFileLogger.Add(fields[0]);
                }
                else if (fields[1] == "1")
                {
                    UseViewLogger.Add(fields[0]);
                }
                else if (fields[1] == "2")
                {
                    UseNoLogger.Add(fields[0]);
                }
            }
        }

        System.Windows.Data.BindingOperations.EnableCollectionSynchronization(LogViewerVM.LogEntries, _Lock);
    }

    public static ILog GetLogger(string name)
    {
        // Order decides overlaps: a name listed as none wins over file, and file wins over view.
        if (UseNoLogger.Contains(name))
        {
            return new EmptyLogger();
        }
        if (UseFileLogger.Contains(name))
        {
            return LogManager.GetLogger(name);
        }
        else if (UseViewLogger.Contains(name))
        {
            return new ViewLogger(name, _Lock);
        }
        else
        {
            return new UniversalLogger(name, _Lock);
        }
    }

    public static ILog GetLogger(Type type)
    {
        // Matches on the short type name, without namespace.
        if (UseNoLogger.Contains(type.Name))
        {
            return new EmptyLogger();
        }
        if (UseFileLogger.Contains(type.Name))
        {
            return LogManager.GetLogger(type);
        }
        else if (UseViewLogger.Contains(type.Name))
        {
            return new ViewLogger(type, _Lock);
        }
        else
        {
            return new UniversalLogger(type, _Lock);
        }


    }

}
