using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Settings;

namespace Telvanex.Classes
{
    /// <summary>
    /// Name and state of the substrate printed on. Printing and mapping need a confirmed substrate.
    /// The name is entered in a dialog; confirming the name of the substrate stored last restores
    /// its print jobs and maps, confirming another name starts a new substrate.
    /// </summary>
    public class SubstrateNameClass : INotifyPropertyChanged
    {
        public enum SubstrateState
        {
            Unconfirmed,
            Confirmed,
            Restored
        }

        private readonly StoringAndRestoringData storingAndRestoringData;
        private readonly FunctionsUsedInPrinting3DAndListTool multiUsedFunctions;
        private readonly Worktable.Worktable worktable;
        private readonly SettingsHandler settings;
        private string substrateName = string.Empty;
        private bool confirmed;

        /// <summary>
        /// Raised with the new name whenever a substrate name is set.
        /// </summary>
        public static event Action<string> SubstrateNameChanged;

        /// <summary>
        /// Raised when the substrate gets confirmed or unconfirmed.
        /// </summary>
        public static event Action<bool> SubstrateConfirmationChange;

        public SubstrateNameClass(StoringAndRestoringData storingAndRestoringData, FunctionsUsedInPrinting3DAndListTool multiUsedFunctions,
            Worktable.Worktable worktable, SettingsHandler settings)
        {
            this.storingAndRestoringData = storingAndRestoringData;
            this.multiUsedFunctions = multiUsedFunctions;
            this.worktable = worktable;
            this.settings = settings;
            ShowSubstrateNameConfigDialogCmd = new DelegateCommand(_ => Task.Run(ShowSubstrateNameConfigDialog));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a new substrate is started: the maps of the old one no longer apply.
        /// </summary>
        public event Action MapResultsRemove;

        /// <summary>
        /// Whether the substrate shown is confirmed; the same value as IsSubstrateConfirmed, for
        /// code without the instance.
        /// </summary>
        public static bool isSubstrateConfirmed { get; private set; }

        public string SubstrateName
        {
            get => substrateName;
            set
            {
                substrateName = value;
                OnPropertyChanged(nameof(SubstrateName));
                SubstrateNameChanged?.Invoke(value);
            }
        }

        public bool IsSubstrateConfirmed
        {
            get => confirmed;
            set
            {
                confirmed = value;
                isSubstrateConfirmed = value;
                OnPropertyChanged(nameof(IsSubstrateConfirmed));
                SubstrateConfirmationChange?.Invoke(value);
            }
        }

        /// <summary>
        /// Whether confirming the stored substrate's name restores its items; off once they are restored.
        /// </summary>
        public bool IsRestoringOldSubstrateEnabled { get; set; } = true;

        public string PreviousSubstrate { get; set; }

        public SubstrateState StateOfSubstrate { get; set; }

        /// <summary>
        /// Off while mapping or printing: the dialog then does not open.
        /// </summary>
        public bool SubstrateEditingEnabled { get; set; } = true;

        public ICommand ShowSubstrateNameConfigDialogCmd { get; }

        /// <summary>
        /// Called once restored items are back; the substrate counts as confirmed unless it was restored unconfirmed.
        /// </summary>
        public void OnItemsRestored() => IsSubstrateConfirmed = StateOfSubstrate != SubstrateState.Unconfirmed;

        /// <summary>
        /// Confirms <paramref name="name"/> as the substrate: the stored substrate of that name is
        /// restored (once), any other name starts a new substrate.
        /// </summary>
        private void ConfirmSubstrate(string name)
        {
            if (IsRestoringOldSubstrateEnabled && storingAndRestoringData.ShouldSubstrateBeRestored
                && name == storingAndRestoringData.GetNameOfStoredSubstrate())
            {
                storingAndRestoringData.RestoreStoredItems(multiUsedFunctions.ProcessedBatchItems, worktable,
                    settings.SystemSettings.PrintDataExportDirectory, settings.InstrumentSettings.Printer3DSettings, this, SubstrateState.Restored);
                return;
            }
            if (name != SubstrateName)
            {
                PreviousSubstrate = SubstrateName;
                MapResultsRemove?.Invoke();
            }
            SubstrateName = name;
            StateOfSubstrate = SubstrateState.Confirmed;
            IsSubstrateConfirmed = true;
        }

        private void ShowSubstrateNameConfigDialog()
        {
            if (!SubstrateEditingEnabled)
                return;
            var dialog = new NameDialog(string.IsNullOrEmpty(SubstrateName) ? storingAndRestoringData.GetNameOfStoredSubstrate() : SubstrateName);
            UIElement content = null;
            Application.Current.Dispatcher.Invoke(() =>
            {
                var box = new TextBox { MinWidth = 250, DataContext = dialog };
                box.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding(nameof(NameDialog.Name)) { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
                content = box;
            });
            if (ModalDialogManager.GetInstance().ShowDialog("Substrate name", content, dialog))
                ConfirmSubstrate(dialog.Name.Trim());
        }

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// The dialog's buttons: OK needs a name.
        /// </summary>
        private class NameDialog : IModalContentManager
        {
            private string name;

            public NameDialog(string name) => this.name = name ?? string.Empty;

            public event PropertyChangedEventHandler PropertyChanged;
            public event Action<bool> CloseRequested;

            public string Name
            {
                get => name;
                set
                {
                    name = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsModalDialogTrueEnabled)));
                }
            }

            public bool ShowModalDialogTrue => true;
            public bool ShowModalDialogFalse => true;
            public bool IsModalDialogTrueEnabled => !string.IsNullOrWhiteSpace(name);
            public bool IsModalDialogTrueDefault => true;
            public bool IsModalDialogFalseEnabled => true;
            public string ContentForModalDialogTrue => "OK";
            public string ContentForModalDialogFalse => "Cancel";

            public void ModalDialogCancelled() => CloseRequested?.Invoke(false);
        }
    }
}
