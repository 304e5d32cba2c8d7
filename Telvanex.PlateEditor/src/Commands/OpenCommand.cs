/*
 * Lets the user pick a plate file, loads it on a background task and reports the result through
 * PlateOpened on the UI context. Execute first raises PlateOpening so a subscriber can cancel;
 * DialogExecute skips that step and can start from the custom plates directory. DoOpenPlate
 * returns false on every path, so a wrapping dialog never closes from the return value; a
 * successful load is instead announced through DialogExecuteCompleted.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Telvanex.Base.Commands;
using PlateLoader = Telvanex.Base.Plates.PlateLoader;
using Telvanex.PlateEditor.Controls;
using Telvanex.PlateEditor.DataTypes;
using Telvanex.PlateEditor.Properties;
using Telvanex.PlateEditor.Utils;

namespace Telvanex.PlateEditor.Commands {
    internal class OpenCommand : RoutedCommand, IAsyncDialogCommand {
        #region Events

        /// <inheritdoc/>
        public event EventHandler DialogExecuteCompleted;

        /// <summary>
        /// indicates if a plate is being opened
        /// </summary>
        public event System.EventHandler<PlateOpeningEventArgs> PlateOpening;

        /// <summary>
        /// indicates if a plate has been opened
        /// </summary>
        public event System.EventHandler<PlateOpenedEventArgs> PlateOpened;
        #endregion

        #region methods

        /// <inheritdoc/>
        public bool CanExecute(object parameter) {
            bool fromCustomPlateDir = false;
            if (parameter is bool isCustomPlateDir) {
                fromCustomPlateDir = isCustomPlateDir;
            }
            // A true parameter requires the custom plates directory to exist; false, null or a
            // non-bool parameter leaves the command enabled.
            return fromCustomPlateDir == false || System.IO.Directory.Exists(PlateLoader.CustomPlatesDirectory);
        }

        /// <inheritdoc/>
        public bool DialogExecute(object parameter) {
            bool fromPlatesDir = false;
            if (parameter is bool isPlatesDir) {
                fromPlatesDir = isPlatesDir;
            }
            return DoOpenPlate(fromPlatesDir);
        }

        /// <inheritdoc/>
        public void Execute(object parameter) {
            // The cancel check runs only when someone subscribes; with no subscribers the open
            // always proceeds.
            if (PlateOpening != null) { 
                PlateOpeningEventArgs eventArgs = new PlateOpeningEventArgs();
                PlateOpening?.Invoke(this, eventArgs);
                if (eventArgs.Cancel) { 
                    return;
                }
            }
            DoOpenPlate();
        }

        private bool DoOpenPlate(bool fromPlatesDir = false) {
            // Opening from the custom plates directory starts there and leaves the remembered
            // LastPlateDir unchanged.
            var initialDir = fromPlatesDir ?  PlateLoader.CustomPlatesDirectory : Settings.Default.LastPlateDir;
            var fileName = FileUtils.FileOpenDialog(initialDir);
            // A cancelled or empty selection still raises PlateOpened with a null plate, so
            // listeners learn that the attempt ended.
            if (string.IsNullOrEmpty(fileName)) {
                OnPlateOpened(null);
                return false;
            } else {
                if (!fromPlatesDir) {
                    Settings.Default.LastPlateDir = System.IO.Path.GetDirectoryName(fileName);
                }
                MainWindowVM.StatusManager.ClearErrors(typeof(OpenCommand));

                // The load runs off the UI thread, and the continuation is scheduled on the
                // captured synchronization context, so events and status updates happen there. The
                // method returns before the load finishes.
                Task.Run(() => {
                    return UserPlate.Open(fileName);
                })
                    .ContinueWith(openTask => {
                        // Only a successful load raises DialogExecuteCompleted; a failure reports
                        // a null plate and records the error under this command's type, which the
                        // next open clears.
                        if (!openTask.IsFaulted) { 
                            OnPlateOpened(openTask.Result);
                            OnAsyncCommandComplete();
                        } else {
                            OnPlateOpened(null);
                            MainWindowVM.StatusManager.SetError(typeof(OpenCommand), "Failed to open " + fileName, openTask.Exception);
                        }
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                return false;
            }
        }

        private void OnPlateOpened(UserPlate plate) {
            this.PlateOpened?.Invoke(this, new PlateOpenedEventArgs(plate));
        }

        private void OnAsyncCommandComplete() {
            this.DialogExecuteCompleted?.Invoke(this, EventArgs.Empty);
        }
        #endregion
    }
}
