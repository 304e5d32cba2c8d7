/*
 * Saves the bound plate in place or, when it has no path or a name parameter is given, asks for a
 * location through a modal overlay, then writes the file on a background task. HasChanges is
 * cleared as the save starts and restored in CompleteSave if the write fails. Execute and
 * DialogExecute share one path that returns false at once; a successful save is announced through
 * DialogExecuteCompleted. The Plate setter moves the property-change subscription to the new plate
 * so the enabled state is requeried as it changes.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Telvanex.Base.Commands;
using Telvanex.Base.Controls;
using Telvanex.PlateEditor.Controls;
using Telvanex.PlateEditor.DataTypes;
using Telvanex.PlateEditor.Properties;

namespace Telvanex.PlateEditor.Commands {
    /// <summary>
    /// Command for handling save plate command
    /// </summary>
    internal class SaveCommand : RoutedCommand, IAsyncDialogCommand {
        #region events
        /// <inheritdoc/>
        public event EventHandler DialogExecuteCompleted;
        #endregion events
        #region Members

        private UserPlate plate;
        /// <summary>
        /// Whether the plate had unsaved changes when this save cleared them; CompleteSave reads it
        /// to restore HasChanges after a failure. It is shared by all saves, so it reflects the
        /// most recent one started.
        /// </summary>
        private bool hadChangesBeforeSave;
        #endregion members

        public UserPlate Plate {
            get { return plate; }
            set {
                // The old plate is unsubscribed before the swap so it stops triggering requeries;
                // a null plate on either side is skipped.
                DeregisterEvents(plate);
                plate = value;
                RegisterEvents(plate);
                RaiseCanExecuteChanged();
            }
        }

        private void RaiseCanExecuteChanged() {
            // Triggers WPF's global command requery, not one for this command alone.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <inheritdoc/>
        public bool CanExecute(object parameter) {
            // A null parameter is a plain save and needs unsaved changes and an existing path; a
            // non-null parameter is a save-as, allowed without either. Both require no validation
            // in progress and no plate issues.
            if (parameter is null) {
                return Plate != null 
                    && Plate.HasChanges 
                    && Plate.FilePath != null
                    && !Plate.IsValidating
                    && Plate.PlateIssues.Count == 0;
            } else { 
                    return Plate != null 
                        && !Plate.IsValidating
                        && Plate.PlateIssues.Count == 0;
                }
        }

        /// <inheritdoc/>
        public void Execute(object parameter) {
            // A non-string parameter becomes null and is handled as a plain save.
            SavePlate(parameter as string);
        }

        /// <inheritdoc/>
        public bool DialogExecute(object parameter) {
            return SavePlate(parameter as string);
        }

        #region methods

        private bool SavePlate(string parameter) {
            MainWindowVM.StatusManager.ClearAllErrors();
            // A plate with no path goes to save-as under its own name, whatever the parameter is.
            if (Plate.FilePath == null) { 
                return SavePlateAs(Plate.Name);
            }
            if (parameter != null) {
                // An empty string suggests the plate's own name; any other string is used as the
                // suggested name.
                return SavePlateAs(parameter.Equals(string.Empty)? Plate.Name : parameter);
            } else {
                // Changes are cleared before the write so edits made while it runs mark the plate
                // dirty again; the saved flag lets a failure restore the earlier state.
                hadChangesBeforeSave = Plate.HasChanges;
                Plate.HasChanges = false;
                Task.Run(() => {
                    Plate.SaveTo(Plate.FilePath, false);
                    return true;
                })
                .ContinueWith(t => {
                    CompleteSave(t, Plate.FilePath);
                }
                , TaskScheduler.FromCurrentSynchronizationContext());
            // Returns before the write completes; the outcome is handled in CompleteSave on the UI
            // context.
            return false;
            }
        }

        private bool SavePlateAs(string name) {
            // The chooser starts in the custom plates directory with the given name suggested.
            SaveLocationChooserVM saveVM = new SaveLocationChooserVM(Telvanex.Base.Plates.PlateLoader.CustomPlatesDirectory, name);
            var saveDialog = new SaveLocationChooser(saveVM);
            string path = string.Empty;
            // Reset so a failure or cancellation before a location is chosen does not restore
            // HasChanges.
            hadChangesBeforeSave = false;
            Task.Run(() => {
                    // A result that is not a non-empty string counts as a cancelled chooser, and
                    // the task returns false.
                    object result = ModalOverlayManager.Instance.ShowOverlay(MainWindow.OVERLAY_KEY, saveDialog, saveVM);
                    path = result as string;
                    if (!string.IsNullOrEmpty(path)) {
                        // Cleared on the UI thread once a location is chosen, so closing the window
                        // while the chooser is open still asks about the unsaved changes.
                        System.Windows.Application.Current.Dispatcher.Invoke(() => {
                            hadChangesBeforeSave = Plate.HasChanges;
                            Plate.HasChanges = false;
                        });
                        string folder = System.IO.Path.GetDirectoryName(path);

                        // An exact, case-sensitive string match; saving there leaves LastPlateDir
                        // unchanged, and SaveTo's second argument is true only for other folders.
                        bool defaultDir = folder.Equals(Telvanex.Base.Plates.PlateLoader.CustomPlatesDirectory);
                        if (!defaultDir) {
                            Settings.Default.LastPlateDir = folder;
                        }
                        Plate.SaveTo(path, !defaultDir);
                        return true;
                    }
                    return false;
                })
                .ContinueWith(t => {
                    CompleteSave(t, path);
                }
                , TaskScheduler.FromCurrentSynchronizationContext());    
            return false;
        }

        /// <summary>
        /// HasChanges is cleared when the save starts (for Save As, once a location is chosen) and
        /// restored if it fails, so edits made during the save stay unsaved. Only a successful save
        /// closes the dialog. A failure reports the path.
        /// </summary>
        private void CompleteSave(Task<bool> saveTask, string path) {
            // A false result from a cancelled chooser neither closes the dialog nor touches the
            // reported errors.
            if (!saveTask.IsFaulted) {
                if (saveTask.Result) {
                    OnAsyncCommandComplete();
                    MainWindowVM.StatusManager.ClearErrors(typeof(SaveCommand));
                }
            } else {
                if (hadChangesBeforeSave) {
                    Plate.HasChanges = true;
                }
                MainWindowVM.StatusManager.SetError(typeof(SaveCommand), "Failed to save the plate to " + path, saveTask.Exception);
            }
        }

        private void OnAsyncCommandComplete() {
            this.DialogExecuteCompleted?.Invoke(this, EventArgs.Empty);
        }

        #region event Registration

        private void RegisterEvents(UserPlate plate) {
            if (plate != null) {
                plate.PropertyChanged += Plate_PropertyChanged;
            }
        }

        private void DeregisterEvents(UserPlate plate) {
            if (plate != null) {
                plate.PropertyChanged -= Plate_PropertyChanged;
            }
        }

        #endregion event Registration

        #region event Handlers

        private void Plate_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Only HasChanges and IsValidating changes trigger a requery; other property changes
            // are ignored.
            if (e.PropertyName is "HasChanges" or "IsValidating") {
                RaiseCanExecuteChanged();
            }
        }

        #endregion event Handlers
        #endregion methods
    }
}
