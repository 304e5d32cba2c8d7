using System;

namespace Telvanex.Base.Commands
{
    /// <summary>
    /// Wraps an action delegate, i.e. a delegate that has no return value.
    /// </summary>
    public class DelegateCmdNoParam : DelegateCmdBase
    {
        private readonly Action action;

        /// <inheritdoc />
        public DelegateCmdNoParam(Action action)
        {
            this.action = action;
        }

        /// <inheritdoc />
        public override bool CanExecute(object parameter)
        {
            return true;
        }

        /// <inheritdoc />
        public override void Execute(object parameter)
        {
            // The command parameter is ignored. CanExecute is true unless a subclass overrides it.
            action();
        }
    }
}
