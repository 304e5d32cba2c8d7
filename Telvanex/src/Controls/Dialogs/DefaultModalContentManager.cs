/*
 * Gives modal dialogs a fixed setup. Both buttons are shown and enabled, labelled "OK" and
 * "Cancel", and the true button is not the default. Cancelling raises CloseRequested with false,
 * so whoever listens closes the dialog.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Telvanex.Controls.Dialogs
{
    internal class DefaultModalContentManager : IModalContentManager
    {
        public event Action<bool> CloseRequested;
        public event PropertyChangedEventHandler PropertyChanged;
        
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region [ ModalContent Interface ]
        /// <summary>
        /// Both show flags return true, so neither button can be hidden through this manager.
        /// </summary>
        public bool ShowModalDialogTrue => true;
        
        public bool ShowModalDialogFalse => true;
        
        public bool IsModalDialogTrueEnabled => true;
        
        public bool IsModalDialogFalseEnabled => true;
        
        public bool IsModalDialogTrueDefault => false;
        
        public string ContentForModalDialogTrue => "OK";
        
        public string ContentForModalDialogFalse => "Cancel";

        public void ModalDialogCancelled()
        {
            // Listeners get false here, so a cancel reads the same as pressing the false
            // ("Cancel") button.
            CloseRequested?.Invoke(false);
        }

        #endregion
    }
}
