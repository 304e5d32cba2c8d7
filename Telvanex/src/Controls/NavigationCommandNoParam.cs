/*
 * A parameterless ICommand for the navigation arrows that caches its enabled state instead of
 * computing it on each query. The owning view model calls UpdateIsEnabled, which combines the view
 * model's movement flag, this command's running flag and the supplied condition. Execute runs the
 * action on a worker task and keeps movement disabled on the view model until that task completes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Telvanex.Controls
{
    public class NavigationCommandNoParam<T> : ICommand, System.ComponentModel.INotifyPropertyChanged
        where T : struct, IComparable<T>
    {
        private readonly NavigationArrowsVM<T> vm;
        private readonly Action action;
        private readonly Func<bool> condition;
        private bool isExecuting;
        private bool isEnabled;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event EventHandler CanExecuteChanged;

        internal NavigationCommandNoParam(NavigationArrowsVM<T> vm, Action action, Func<bool> condition)
        {
            this.vm = vm;
            this.action = action;
            this.condition = condition;
        }

        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                if (object.Equals(isEnabled, value))
                    return;
                isEnabled = value;
                NotifyPropertyChanged();
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsExecuting
        {
            get
            {
                return isExecuting;
            }
            set
            {
                if (object.Equals(isExecuting, value))
                    return;
                isExecuting = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Returns the cached flag; the condition is evaluated only in UpdateIsEnabled.
        /// </summary>
        public bool CanExecute(object a)
        {
            return IsEnabled;
        }

        public void Execute(object a)
        {
            // Turning movement off makes the view model refresh every command, which disables them
            // while the action runs. The continuation is scheduled on the synchronization context
            // captured here, and it runs whether the action succeeds or throws.
            IsExecuting = true;
            vm.MovementEnabled = false;
            Task.Run(() => action()).ContinueWith(t => {
                IsExecuting = false;
                vm.MovementEnabled = true;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        internal void UpdateIsEnabled()
        {
            IsEnabled = vm.MovementEnabled && !isExecuting && condition();
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
