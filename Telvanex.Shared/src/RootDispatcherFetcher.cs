/*
 * Gives the WPF application's dispatcher, or the calling thread's own dispatcher when no
 * Application object exists.
 */
using System.Windows;
using System.Windows.Threading;

namespace Telvanex.Shared;

public class RootDispatcherFetcher
{
    public static Dispatcher RootDispatcher
    {
        get
        {
            if (Application.Current != null)
            {
                return Application.Current.Dispatcher;
            }
            return Dispatcher.CurrentDispatcher;
        }
    }
}
