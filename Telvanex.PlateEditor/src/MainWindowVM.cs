/*
 * View model of the main window. It owns the current UserPlate, the New, Open and Save commands,
 * and the editing commands bound to the plate tree. When Plate changes, the old plate's handler is
 * detached, and the new plate is wired up, given to the save command and validated; its issues
 * flow into the shared StatusManager. Before a plate with unsaved changes is replaced, OnDiscard
 * shows a button dialog on the main window's overlay from a worker task and runs the continue or
 * cancel callback on the caller's synchronization context. OnStart needs the overlay to be
 * registered already.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Telvanex.PlateEditor.Controls;
using Telvanex.PlateEditor.Commands;
using Telvanex.PlateEditor.DataTypes;
using Telvanex.PlateEditor.Properties;
using Telvanex.Base.Commands;
using Telvanex.Base.Controls;

namespace Telvanex.PlateEditor
{
    public class MainWindowVM : INotifyPropertyChanged
    {
        private const string VERSION_PLACEHOLDER = "{version}";
        private const string SAVE = "Save";
        private const string SAVE_DESCRIPTION = "Overwrite the content of the opened file";
        private const string SAVEAS = "Save as ...";
        private const string SAVEAS_DESCRIPTION = "Save the current changes to a new file";
        private const string DISCARD = "Discard";
        private const string DISCARD_DESCRIPTION = "Discard changes and continue";
        private const string NEW_PLATE = "New Plate";
        private const string NEW_PLATE_DESCRIPTION = "Create a new plate";
        private const string EXISTING_PLATE = "Existing Plate";
        private const string EXISTING_PLATE_DESCRIPTION = "Open a previously saved plate";
        private const string MANAGED_PLATE = "Plate from control software";
        private const string MANAGED_PLATE_DESCRIPTION = "Open a plate which is already available in the control software";

        /// <summary>
        /// StatusManager is static, so every instance reports into the same error list.
        /// </summary>
        static MainWindowVM() {
            StatusManager = new StatusManager();
        }

        public static StatusManager StatusManager { get; internal set; }

        private UserPlate plate;
        /// <summary>
        /// Save is offered only when the plate already has a file path. Save as passes the managed
        /// file name, or an empty string when there is none, as an extra argument with saveCmd.
        /// </summary>
        private IEnumerable<DialogButton> AskToSaveChangesButtons {
            get {
                var buttons = new List<DialogButton>(4);
                if (Plate.FilePath != null) {
                    buttons.Add(new DialogButton(SAVE, SAVE_DESCRIPTION, saveCmd));
                }
                buttons.Add(new DialogButton(SAVEAS, SAVEAS_DESCRIPTION, saveCmd, Plate.ManagedFileName ?? string.Empty));
                buttons.Add(new DialogButton(DISCARD, DISCARD_DESCRIPTION));
                buttons.Add(DialogButton.CancelButton);
                return buttons;
            }
        }

        /// <summary>
        /// Both open buttons use openCmd and differ only by the boolean passed with it.
        /// </summary>
        private IEnumerable<DialogButton> AskOnStartButtons {
            get {
                return new[] {
                    new DialogButton(NEW_PLATE, NEW_PLATE_DESCRIPTION, newCmd),
                    new DialogButton(EXISTING_PLATE, EXISTING_PLATE_DESCRIPTION, openCmd, false),
                    new DialogButton(MANAGED_PLATE, MANAGED_PLATE_DESCRIPTION, openCmd, true)
                };
            }
        }

        private readonly SaveCommand saveCmd;
        private readonly OpenCommand openCmd;
        private readonly NewCommand newCmd;

        public DelegateCmd<IDeletable> DeleteCmd { get; }
        public DelegateCmd<ZLayer> AddShapeCmd { get; }
        public DelegateCmd<Pattern> AddPointsCmd { get; }
        public ICommand AddLayerCmd { get; }
        public ICommand NewCmd { get => newCmd; }
        public ICommand OpenCmd { get => openCmd; }
        public ICommand SaveCmd { get => saveCmd; }
        public string HelpBaseUrl { get; }

        public UserPlate Plate {
            get => plate;
            // An equal value returns early, so assigning the same plate again raises no
            // notification and does not re-validate. The handler is detached from the old plate
            // before the field changes. Wiring and validation run after subscribers, such as
            // MainWindow's root selection, have been notified.
            set {
                if (Equals(plate, value)) {
                    return;
                }
                OnPlateChanging();
                plate = value;
                NotifyPropertyChanged();
                OnPlateChanged();
            }
        }

        public MainWindowVM() {
            HelpBaseUrl = Settings.Default.HelpBaseUrl.Replace(VERSION_PLACEHOLDER, AboutDialogVM.Version.ToString(3));
            DeleteCmd = new DelegateCmd<IDeletable>(Delete);
            AddLayerCmd = new DelegateCmdNoParam(AddLayer);
            AddShapeCmd = new DelegateCmd<ZLayer>(AddShape);
            AddPointsCmd = new ConditionalDelegateCmd<Pattern>(AddPoints, CanAddPoints);
            openCmd = new OpenCommand();
            openCmd.PlateOpening += OpenCmd_OpeningPlate;
            openCmd.PlateOpened += OpenCmd_PlateOpened;
            saveCmd = new SaveCommand();
            newCmd = new NewCommand();
            // A newly created plate goes through the same handler as an opened one.
            newCmd.PlateCreated += OpenCmd_PlateOpened;
        }


        internal void OnStart() {
            var startupViewModel = new ButtonDialogVM("Start with ...", AskOnStartButtons);
            var dialog = new ButtonDialog(startupViewModel);
            Task.Run(() => {
                ModalOverlayManager.Instance.ShowOverlay(MainWindow.OVERLAY_KEY, dialog, startupViewModel);
            });
        }

        /// <summary>
        /// Each command re-evaluates CanExecute against the new tree selection.
        /// </summary>
        internal void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            AddShapeCmd.RaiseCanExecuteChanged(sender);
            AddPointsCmd.RaiseCanExecuteChanged(sender);
            DeleteCmd.RaiseCanExecuteChanged(sender);
        }

        /// <summary>
        /// Returns true when nothing can be lost (no plate, or no changes), and the caller may go
        /// ahead at once. Otherwise it starts the asynchronous question and returns false; the
        /// caller must then stop its own action and rely on continueAction.
        /// </summary>
        internal bool OnDiscard(Action continueAction, Action cancelAction) {
            if (Plate != null && Plate.HasChanges) {
                AskToSavePlate(continueAction, cancelAction);
                return false;
            }
            return true;
        }

        private void AskToSavePlate(Action continueAction, Action cancelAction) {
            var unsavedChangesDialogVm = new ButtonDialogVM(
                "The current plate contains unsaved changes. What would you like to do?", 
                AskToSaveChangesButtons);
            var unsavedChangesDialog = new ButtonDialog(unsavedChangesDialogVm) {
                MaxWidth = 300
            };
            Task.Run(() => {
                var result = ModalOverlayManager.Instance.ShowOverlay(MainWindow.OVERLAY_KEY, unsavedChangesDialog, unsavedChangesDialogVm);
                // A result that is not a ReturnValue, including null, counts as Continue.
                var retVal = ButtonDialogVM.ReturnValue.Continue;
                if (result != null && result is ButtonDialogVM.ReturnValue) {
                    retVal = (ButtonDialogVM.ReturnValue)result;
                }
                return retVal;
            }).ContinueWith((dialogTask) => {
                if (dialogTask.IsFaulted) {
                    return;
                }
                switch (dialogTask.Result) {
                    case ButtonDialogVM.ReturnValue.Continue:
                        continueAction?.Invoke();
                        break;
                    case ButtonDialogVM.ReturnValue.Cancel:
                        cancelAction?.Invoke();
                        break;
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// A null pattern, or one without a shape, disables AddPoints.
        /// </summary>
        private bool CanAddPoints(Pattern pattern) {
            return pattern?.Shape != null;
        }

        private void AddPoints(Pattern pattern) {
            // Replaces any existing Points pattern; for a pattern named "Shape 2" the new one is
            // "Shape 2_Point".
            pattern.Shape.Points = new Pattern($"{pattern.Name}_Point", pattern.Shape);
            pattern.Shape.Points.CenterPattern();
        }

        private void AddShape(ZLayer layer) {
            // The name counts existing patterns: with 2 patterns, the new one is "Shape 3".
            layer.AddPattern($"Shape {layer.Patterns.Count + 1}");
        }

        private void AddLayer() {
            // Plate must be set here; with 3 layers, the new one is "Content level 4".
            Plate.AddLayer($"Content level {Plate.Layers.Count + 1}");
        }

        private void Delete(IDeletable item) {
            item.Delete();
        }

        /// <summary>
        /// Runs as the continue callback after the user has decided about unsaved changes. Clearing
        /// Plate makes the next PlateOpening find no changes, so OnDiscard lets the open proceed.
        /// If a PlateOpened event then carries no plate, lastPlate is restored.
        /// </summary>
        private void DelayedOpen() {
            if (openCmd.CanExecute(null)) {
                Plate = null; // this avoids asking twice
                openCmd.Execute(null);
            }
        }

        /// <summary>
        /// Cancels the open while unsaved changes await a decision; DelayedOpen retries it if the
        /// user continues.
        /// </summary>
        private void OpenCmd_OpeningPlate(object sender, PlateOpeningEventArgs e) {
            if (!OnDiscard(DelayedOpen, null)) {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// The plate in use before the latest open or create. It is restored when a PlateOpened
        /// event carries no plate, for example after DelayedOpen cleared Plate.
        /// </summary>
        private UserPlate lastPlate;

        private void OpenCmd_PlateOpened(object sender, PlateOpenedEventArgs e) {
            if (e.OpenedPlate != null) {
                // With nothing unsaved, the plate is taken at once; otherwise the lambda assigns
                // it after the user continues. lastPlate is updated straight away in both cases,
                // so while the question is pending it still holds the current plate.
                if (OnDiscard(() => { Plate = e.OpenedPlate; lastPlate = Plate; }, null)) {
                    Plate = e.OpenedPlate;
                }
                lastPlate = Plate;
            } else {
                Plate = lastPlate;
            }
        }

        private void OnPlateChanging() {
            if (plate != null) {
                plate.PropertyChanged -= Plate_PropertyChanged;
            }
        }

        private void OnPlateChanged() {
            if (plate != null) {
                plate.PropertyChanged += Plate_PropertyChanged;
                saveCmd.Plate = plate;
                // Errors of all groups are cleared, not only the plate's, before Validate runs on
                // the new plate.
                StatusManager.ClearAllErrors();
                plate.Validate();
            }
        }

        private void Plate_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Ignores events from a plate that is no longer current.
            if (sender != plate) {
                return;
            }
            if (e.PropertyName == nameof(UserPlate.PlateIssues)) {
                // Issues are grouped under the UserPlate type key, so each report replaces the
                // earlier plate issues and leaves other groups untouched.
                StatusManager.ReplaceErrors(typeof(UserPlate), plate.PlateIssues);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string name = "") {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }
}
