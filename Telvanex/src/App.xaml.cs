using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using Telvanex.Drivers.SollaNo;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.StatusManager;

namespace Telvanex
{
    /// <summary>
    /// The program's start: one instance only, logging, the handlers of unhandled errors, then the
    /// environment and the main window, which starts the live mode once loaded.
    /// Arguments: /dev (development), /maintenance.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Static so the mutex stays held for the whole process lifetime.
        /// </summary>
        private static Mutex singleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            singleInstanceMutex = new Mutex(true, MutexNames.SingleInstanceMutexName, out bool createdNew);
            if (!createdNew)
            {
                MessageBox.Show("An instance of CAPA or FirmwareUpdater is already running.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            ConfigureLogging();
            DispatcherUnhandledException += (s, a) =>
            {
                StatusManagerVM.ShowAndLog(a.Exception);
                a.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (s, a) => LogFactory.GetLogger(typeof(App)).Fatal("Unhandled exception", a.ExceptionObject as Exception);
            TaskScheduler.UnobservedTaskException += (s, a) =>
            {
                StatusManagerVM.ShowAndLog(a.Exception);
                a.SetObserved();
            };

            // The SollaNo controller's address from the program's settings file, before any driver connects.
            SollaNoDriver.ApiServerUrl = Telvanex.Properties.Settings.Default.SollaNo_ServerUri.ToString();

            var env = new Environment(ParseFlavor(e.Args));
            var window = new MainWindow { DataContext = env };
            MainWindow = window;
            window.Show();
        }

        internal static SoftwareFlavor ParseFlavor(string[] args)
        {
            var flavor = SoftwareFlavor.None;
            if (args.Contains("/dev", StringComparer.OrdinalIgnoreCase))
            {
                flavor |= SoftwareFlavor.Development;
            }
            if (args.Contains("/maintenance", StringComparer.OrdinalIgnoreCase))
            {
                flavor |= SoftwareFlavor.Maintenance;
            }
            return flavor;
        }

        /// <summary>
        /// Logger routing from SettingsLogging.txt, and a rolling log file in
        /// %LocalAppData%\Telvanex\CAPA\Logs (the folder F12 opens).
        /// </summary>
        private static void ConfigureLogging()
        {
            LogFactory.LogFactoryInit();
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                File = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Telvanex", "CAPA", "Logs", "CAPA.log"),
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "10MB",
                MaxSizeRollBackups = 10,
                StaticLogFileName = true,
                Layout = layout,
            };
            appender.ActivateOptions();
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()), appender);
        }
    }
}
