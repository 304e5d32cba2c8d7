/*
 * Wraps an action as a WPF command whose availability is set only through Enable and Disable.
 * CanExecute ignores its parameter and returns the stored flag, and Execute runs the action
 * without checking that flag.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telvanex.Devices
{
    /// <summary>
    /// Command that starts disabled and is switched on and off by its owner. CanExecuteChanged is
    /// raised on the given dispatcher.
    /// </summary>
    public class ManualDelegateCommand : ICommand
    {
        private readonly Action<object> action;
        private readonly Dispatcher dispatcher;
        private bool enabled;

        public ManualDelegateCommand(Action<object> action, Dispatcher dispatcher)
        {
            this.action = action;
            this.dispatcher = dispatcher;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => enabled;

        public void Execute(object parameter) => action(parameter);

        public void Enable() => SetEnabled(true);

        public void Disable() => SetEnabled(false);

        private void SetEnabled(bool value)
        {
            // A repeated call with the same value returns early, so listeners hear only of real
            // changes.
            if (enabled == value)
                return;
            enabled = value;
            // Off the dispatcher's thread the event is queued with BeginInvoke so handlers run on
            // that thread; without a dispatcher it is raised on the caller's thread.
            if (dispatcher == null || dispatcher.CheckAccess())
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            else
                dispatcher.BeginInvoke(new Action(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty)));
        }
    }
}
