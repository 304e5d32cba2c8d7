using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace Telvanex.Shared.Commands
{
    /// <summary>
    /// A command that disables itself when it is executed and stays disabled until Enable is
    /// called, e.g. at the end of the work it started. Enable and Disable may be called from any
    /// thread; CanExecuteChanged is raised on the dispatcher's thread.
    /// </summary>
    public class AutoResetDelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Dispatcher dispatcher;
        private volatile bool isEnabled = true;

        public AutoResetDelegateCommand(Action<object> execute, Dispatcher dispatcher)
        {
            this.execute = execute;
            this.dispatcher = dispatcher;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => isEnabled;

        public void Execute(object parameter)
        {
            if (!isEnabled)
            {
                return;
            }
            Disable();
            execute(parameter);
        }

        public void Enable() => SetEnabled(true);

        public void Disable() => SetEnabled(false);

        private void SetEnabled(bool enabled)
        {
            if (isEnabled == enabled)
            {
                return;
            }
            isEnabled = enabled;
            dispatcher.BeginInvoke(new Action(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty)));
        }
    }
}
