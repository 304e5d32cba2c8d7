/*
 * Runs the wrapped action synchronously while an executing flag makes CanExecute false;
 * CanExecuteChanged is raised as the flag is set and again once it is cleared.
 */
using System;
using System.Windows.Input;

namespace Telvanex.Shared.Commands
{
    /// <summary>
    /// Runs an action. It cannot be executed again while the action is still running.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private bool executing;

        public DelegateCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => !executing;

        public void Execute(object parameter)
        {
            executing = true;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            try
            {
                execute(parameter);
            }
            finally
            {
                // The finally block clears the flag and notifies even when the action throws, so
                // the command does not stay disabled.
                executing = false;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
