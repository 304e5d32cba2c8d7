/*
 * Starts the updater as a single-instance WPF application. A named mutex stops a second copy, then
 * the main view model is built from a view factory and a bot factory and bound to the main window.
 * ProdFactory creates the AfmController, passing it the caller's error callback.
 */
using System;
using System.Windows;
using System.Threading;
using Telvanex.FirmwareUpdater.ViewModel;
using Telvanex.FirmwareUpdater.View;
using Telvanex.BotInterfaces;
using Telvanex.Drivers;
using Telvanex.Shared;

namespace Telvanex.FirmwareUpdater
{

    public class App : Application
    {

        /// <summary>
        /// Static, so the owned mutex stays referenced while the app runs.
        /// </summary>
        private static Mutex mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            // createdNew is false when the named mutex already exists.
            mutex = new Mutex(true, MutexNames.SingleInstanceMutexName, out createdNew);
            if (!createdNew)
            {
                MessageBox.Show("An instance of CAPA or FirmwareUpdater is already running.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Return right after Shutdown so no window or controller factory is created.
                Current.Shutdown();
                return;
            }

            // Only shows a message; termination still follows.
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs args) => {
                MessageBox.Show("The application is about to terminate.");
            };

            IBotFactory factory = new ProdFactory();

            MainViewModel viewModel = new MainViewModel(new ViewFactory(), factory);

            MainWindow mainWindow = new MainWindow
            {
                DataContext = viewModel
            };
            mainWindow.Show();

            base.OnStartup(e);
        }

        /// <summary>
        /// WPF requires the UI thread to be STA.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var app = new App();
            app.Run();
        }

    }

    public class ProdFactory : IBotFactory
    {
        public IRequiredByFirmwareUpdater Create(Action<Exception> errorHandler)
        {
            return new Telvanex.Drivers.AfmController(errorHandler);
        }
    }

}
