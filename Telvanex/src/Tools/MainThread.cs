using System;
using System.Windows;

namespace Telvanex.Tools
{
    /// <summary>
    /// Runs work on the UI thread: at once when already there, else queued to the application's dispatcher.
    /// </summary>
    internal static class MainThread
    {
        public static void Run(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action);
        }
    }
}
