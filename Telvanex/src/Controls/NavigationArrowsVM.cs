/*
 * Base view model for the navigation arrows, generic over the step type. It holds the navigator,
 * the step size, a movement-enabled flag and up to seven commands that derived classes create. Any
 * change to the step or the flag makes every existing command recompute its enabled state. Buttons
 * therefore follow both the navigator's checks and whether movement is allowed.
 */
using Telvanex.Actions;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Telvanex.Controls
{
    public abstract class NavigationArrowsVM<TStep> : INotifyPropertyChanged
        where TStep : struct, IComparable<TStep>
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private TStep stepSize;
        /// <summary>
        /// Starts false, so every command stays disabled until StartMovement or another setter
        /// turns movement on.
        /// </summary>
        private bool movementEnabled;

        protected NavigationArrowsVM(INavigate<TStep> navigator)
        {
            Navigator = navigator;
        }
        public string LeftArrowToolTip { get; set; }
        public string RightArrowToolTip { get; set; }
        public string DownArrowToolTip { get; set; }
        public string UpArrowToolTip { get; set; }

        public NavigationCommandNoParam<TStep> LeftCmd { get; protected set; }
        public NavigationCommandNoParam<TStep> RightCmd { get; protected set; }
        public NavigationCommandNoParam<TStep> UpCmd { get; protected set; }
        public NavigationCommandNoParam<TStep> DownCmd { get; protected set; }
        public NavigationCommandNoParam<TStep> IncrCmd { get; protected set; }
        public NavigationCommandNoParam<TStep> DecrCmd { get; protected set; }
        public NavigationCommandNoParam<TStep> ResetCmd { get; protected set; }

        protected INavigate<TStep> Navigator { get; }

        public TStep StepSize
        {
            get
            {
                return stepSize;
            }
            set
            {
                // An equal value returns early, so an assignment that changes nothing sends no
                // notification and does not refresh the commands.
                if (object.Equals(stepSize, value))
                    return;
                stepSize = value;
                NotifyPropertyChanged();
                UpdateCommands();
            }
        }

        public bool MovementEnabled 
        {
            get 
            { 
                return movementEnabled;
            } 
            internal set 
            {
                if (object.Equals(movementEnabled, value))
                    return;
                movementEnabled = value; 
                NotifyPropertyChanged();
                UpdateCommands();
            }
        }

        internal void StartMovement()
        {
            MovementEnabled = true;
        }

        /// <summary>
        /// Unlike the MovementEnabled setter, this notifies and refreshes even when the value is
        /// unchanged, so each command's condition is evaluated again.
        /// </summary>
        internal void EnableMovementAndRecheckCommands(bool value)
        {
            movementEnabled = value;
            NotifyPropertyChanged(nameof(MovementEnabled));
            UpdateCommands();
        }

        internal void StopMovement()
        {
            MovementEnabled = false;
        }

        private void UpdateCommands()
        {
            // Passes the refresh to ActionHelper.Dispatch together with Application.Current. The
            // null checks skip commands that a derived class never created.
            Actions.ActionHelper.Dispatch(Application.Current,
                () =>
                {
                    IncrCmd?.UpdateIsEnabled();
                    DecrCmd?.UpdateIsEnabled();
                    LeftCmd?.UpdateIsEnabled();
                    RightCmd?.UpdateIsEnabled();
                    UpCmd?.UpdateIsEnabled();
                    DownCmd?.UpdateIsEnabled();
                    ResetCmd?.UpdateIsEnabled();
                });
        }

        protected void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
