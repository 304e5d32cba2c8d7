/*
 * Code-behind for a presenter view whose disposal disposes its hosted sweep plotter on the UI
 * thread.
 */
using System.Windows;
using System.Windows.Controls;


namespace Telvanex.ProjectViewer
{

    /// <summary>
    /// Interaction logic for SweepPresenter.xaml
    /// </summary>
    public partial class SweepPresenter : DataPresenter
    {
        bool disposed = false;

        public SweepPresenter()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs once; the plotter is a UI element, so it is disposed through the dispatcher and the
        /// field is cleared before the base disposal runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposed)
                return;
            if (disposing)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    sweepplotter?.Dispose();
                    sweepplotter = null;
                });
            }

            disposed = true;

            base.Dispose(disposing);
        }
    }
}
