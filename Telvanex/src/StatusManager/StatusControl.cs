using System.Windows.Controls;

namespace Telvanex.StatusManager
{
    /// <summary>
    /// A control placed in the status bar (e.g. the camera switch).
    /// </summary>
    public class StatusControl : ContentControl
    {
        public void Enable() => Dispatcher.Invoke(() => IsEnabled = true);

        public void Disable() => Dispatcher.Invoke(() => IsEnabled = false);
    }
}
