/*
 * Wraps a delegate as a WPF command that disables itself while the delegate runs and re-enables
 * itself afterwards. CanExecuteChanged fires only when the enabled state actually changes, and it
 * is raised synchronously through the dispatcher when one is given.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telvanex.Devices
{
    public class SwitchDelegateCommand : ICommand
    {
        private readonly Action<object> action;
        private readonly Dispatcher dispatcher;

        private bool canExecute;

        public SwitchDelegateCommand(Action<object> action, bool initialState, Dispatcher dispatcher = null)
        {
            this.action = action;
            // The dispatcher field is still null here, so this first change raises
            // CanExecuteChanged on the calling thread. No handlers can be attached yet at this
            // point.
            Executable = initialState;
            this.dispatcher = dispatcher;
        }

        public bool Executable
        {
            get => canExecute;
            set
            {
                if (canExecute == value)
                    return;

                canExecute = value;

                if (dispatcher == null)
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                else
                    dispatcher.Invoke(new Action(() =>
                        {
                            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                        }));
            }
        }

        public bool CanExecute(object parameter)
        { return Executable; }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            // Setting Executable to false blocks re-entry while the action runs. The finally block
            // leaves the command enabled even if the action throws, or if it was disabled before.
            Executable = false;
            
            try
            {
                action(parameter);
            }
            finally
            {
                Executable = true;
            }
        }
    }
}
