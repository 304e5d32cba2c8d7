/*
 * Drives an OK/Cancel dialog. Both buttons are shown, and Cancel is always enabled. OK starts
 * disabled and can be toggled at runtime with change notification. ModalDialogCancelled raises
 * CloseRequested with false, and a waiting presenter turns that into the dialog result.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telvanex.Controls.Dialogs
{
    public class ModalDialogWithConfirmaton : IModalContentManager, INotifyPropertyChanged
    {
        public bool ShowModalDialogTrue { get; } = true;
        public bool ShowModalDialogFalse { get; } = true;
        public bool IsModalDialogFalseEnabled { get; } = true;

        private bool isModalDialogTrueEnabled;
        public bool IsModalDialogTrueEnabled
        {
            get => isModalDialogTrueEnabled;
            set
            {
                isModalDialogTrueEnabled = value;
                // Raises the notification even when the value is unchanged.
                NotifyPropertyChanged("IsModalDialogTrueEnabled");
            }
        }

        /// <summary>
        /// Has no setter or initializer, so it is always false.
        /// </summary>
        public bool IsModalDialogTrueDefault { get; }

        public string ContentForModalDialogTrue => "OK";
        public string ContentForModalDialogFalse => "Cancel";

        public event Action<bool> CloseRequested;

        public event PropertyChangedEventHandler PropertyChanged;

        public ModalDialogWithConfirmaton()
        { }

        public void ModalDialogCancelled()
        {
            // The presenter subscribes only while a dialog is waiting; otherwise nothing happens.
            CloseRequested?.Invoke(false);
        }

        protected void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
