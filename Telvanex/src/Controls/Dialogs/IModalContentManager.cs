/*
 * Holds the state a modal dialog binds to: whether the true and false choices are shown, enabled
 * or default, and their text. It raises change notifications and a close request carrying a
 * boolean.
 */
using System;
using System.ComponentModel;

namespace Telvanex.Controls.Dialogs
{
    public interface IModalContentManager : INotifyPropertyChanged
    {
        bool ShowModalDialogTrue { get; }
        bool ShowModalDialogFalse { get; }
        bool IsModalDialogTrueEnabled { get; }
        bool IsModalDialogTrueDefault { get; }
        bool IsModalDialogFalseEnabled { get; }
        string ContentForModalDialogTrue { get; }
        string ContentForModalDialogFalse { get; }

        void ModalDialogCancelled();

        event Action<bool> CloseRequested;
    }
}
