using System;

namespace Telvanex.Base.Commands
{
    /// <summary>
    /// A command whose wrapped action can only be executed if a condition holds.
    /// </summary>
    public class ConditionalDelegateCmd : DelegateCmdNoParam
	{
        private readonly Func<bool> condition;

        /// <inheritdoc />
        public ConditionalDelegateCmd(Action action, Func<bool> condition) : base(action)
        {
            // The condition is evaluated on every CanExecute call. Call RaiseCanExecuteChanged
            // whenever its result may change.
            this.condition = condition ?? throw new ArgumentNullException(nameof(condition));
        }

        /// <inheritdoc />
        public override bool CanExecute(object parameter)
        {
            return base.CanExecute(parameter) && condition();
        }
    }
}
