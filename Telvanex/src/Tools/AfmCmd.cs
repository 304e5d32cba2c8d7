using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using log4net;
using Telvanex.Shared;
using Telvanex.Shared.Logging;

namespace Telvanex.Tools
{
    /// <summary>
    /// A stage command in two steps: <c>prepare</c> runs on the caller's thread and starts the work,
    /// <c>execute</c> then runs on a pool thread, waits for the end and returns the result. While it
    /// runs, a second Execute calls <c>undo</c> (cancel). A new command is Idle; the owner (the bot's
    /// lock) switches it between Idle and Disabled. CanExecuteChanged is raised in the
    /// synchronization context the command was made in (the UI thread), as bound controls need.
    /// </summary>
    public class AfmCmd : ICommand, INotifyPropertyChanged
    {
        private static readonly ILog logger = LogFactory.GetLogger(typeof(AfmCmd));
        private readonly Action<object> prepare;
        private readonly Func<object, IResult> execute;
        private readonly Action<object> undo;
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private Action<IResult> resultCallback;
        private AfmCmdStates state = AfmCmdStates.Idle;

        public AfmCmd(Action<object> prepare, Func<object, IResult> execute, Action<object> undo = null)
        {
            this.prepare = prepare;
            this.execute = execute;
            this.undo = undo;
        }

        public event EventHandler CanExecuteChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        public AfmCmdStates State => state;

        /// <summary>
        /// The error of the last run, null when it ended well or after ResetError.
        /// </summary>
        public Exception Error { get; private set; }

        public void SetState(AfmCmdStates newState)
        {
            if (state == newState)
                return;
            state = newState;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
            if (context == null || SynchronizationContext.Current == context)
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            else
                context.Post(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty), null);
        }

        public void SetResultCallback(Action<IResult> callback) => resultCallback = callback;

        public void ResetError()
        {
            Error = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Error)));
        }

        public bool CanExecute(object parameter) => state == AfmCmdStates.Idle || (state == AfmCmdStates.Running && undo != null);

        public void Execute(object parameter)
        {
            if (state == AfmCmdStates.Running)
            {
                if (undo == null)
                    return;
                SetState(AfmCmdStates.Stopping);
                undo(parameter);
                return;
            }
            if (state != AfmCmdStates.Idle)
                return;

            SetState(AfmCmdStates.Running);
            try
            {
                prepare?.Invoke(parameter);
            }
            catch (Exception ex)
            {
                Finish(null, ex);
                return;
            }
            Task.Run(() =>
            {
                IResult result = null;
                Exception error = null;
                try
                {
                    result = execute?.Invoke(parameter);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                Finish(result, error);
            });
        }

        private void Finish(IResult result, Exception error)
        {
            Error = error;
            if (error != null)
            {
                logger.Error("Command failed", error);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Error)));
            }
            // The lock owner may have switched the state meanwhile; only a running command returns to Idle.
            if (state == AfmCmdStates.Running || state == AfmCmdStates.Stopping)
                SetState(AfmCmdStates.Idle);
            if (error == null)
                resultCallback?.Invoke(result);
        }
    }
}
