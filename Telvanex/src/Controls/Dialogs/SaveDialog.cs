/*
 * Base view model for dialogs that save an item under a name. It holds the name, validates each
 * change, and drives both the OK button and the IDataErrorInfo error from the result. Subclasses
 * supply ItemDescription, the selectable Items, and extra name rules through IsNameValid.
 * SelectableItem is the bindable include flag for those items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Runtime.CompilerServices;


namespace Telvanex.Controls.Dialogs {
    // SaveDialog user controls inherit from this base class.
    public abstract class SaveDialogVM : INotifyPropertyChanged, IModalContentManager, IDataErrorInfo {

        private bool canSave;
        private string name;

        public abstract string ItemDescription { get; }

        public event PropertyChangedEventHandler? PropertyChanged;
        public event Action<bool>? CloseRequested;

        protected SaveDialogVM(string name)
        {
            this.name = name;
            // The initial name is not run through CheckName, so OK starts enabled for any
            // non-empty name and Error starts null.
            canSave = !string.IsNullOrEmpty(name);
        }

        // Interface methods below.
        public string ContentForModalDialogTrue => "OK";
        public string ContentForModalDialogFalse => "Cancel";
        public bool IsModalDialogFalseEnabled => true;

        public bool IsModalDialogTrueEnabled
        {
            get => canSave;
            set
            {
                if (Equals(canSave, value)) return;
                canSave = value;
                NotifyPropertyChanged();
            }
        }

        public bool ShowModalDialogFalse => true;
        public bool ShowModalDialogTrue => true;
        public bool IsModalDialogTrueDefault => true;

        /// <summary>
        /// Cancel reports false to the host.
        /// </summary>
        public void ModalDialogCancelled()
        {
            CloseRequested?.Invoke(false);
        }


        // IDataErrorInfo interface
        public string? Error { get; protected set; }

        /// <summary>
        /// Every property gets the same message, so any bound field shows the name error.
        /// </summary>
        public string? this[string columnName] => Error;

        // Bindable properties
        public string Name
        {
            get => name;
            set
            {
                if (Equals(name, value)) return;
                // Validation sees the trimmed text, but the untrimmed value is stored. For
                // example, " A " is checked as "A" and kept as " A ".
                CheckName(value.Trim());
                name = value;
                NotifyPropertyChanged();                
            }
        }

        public IEnumerable<SelectableItem>? Items { get; protected set; }

        /// <summary>
        /// Whitespace-only names fail before IsNameValid runs. Error is overwritten on every call,
        /// so a valid name clears an earlier message.
        /// </summary>
        private void CheckName(string? newName)
        {
            string? errorString = null;
            if(string.IsNullOrWhiteSpace(newName))
            {
                errorString = "name cannot be empty";
                IsModalDialogTrueEnabled = false;
            }
            else if(! IsNameValid(newName, ref errorString))
            {
                IsModalDialogTrueEnabled = false;
            }
            else
            {
                IsModalDialogTrueEnabled = true;
            }

            Error = errorString;
        }

        /// <summary>
        /// The default accepts any non-blank name. Overrides set errorString and return false to
        /// block OK.
        /// </summary>
        protected virtual bool IsNameValid(string? newName, ref string? errorString)
        {
            return true;
        }


        protected void NotifyPropertyChanged ([CallerMemberName] string? name = default) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    } // class SaveDialogVM

    // Selectable Item

    public abstract class SelectableItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        public abstract object Item { get; }
        private bool selected;
        /// <summary>
        /// Notifies only when the value actually changes.
        /// </summary>
        public bool Include {
            get => selected;
            set {
                if(Equals(selected, value))
                {
                    return;
                }
                selected = value;
                NotifyPropertyChanged();
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

}
