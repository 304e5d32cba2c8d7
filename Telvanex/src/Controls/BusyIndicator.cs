using System.Windows.Controls;

namespace Telvanex.Controls
{
    /// <summary>
    /// Shows that something is loading: a progress bar that runs without end.
    /// </summary>
    public class BusyIndicator : ProgressBar
    {
        public BusyIndicator()
        {
            IsIndeterminate = true;
        }
    }
}
