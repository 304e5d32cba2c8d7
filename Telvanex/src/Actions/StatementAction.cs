using System.Windows.Controls;
using Telvanex.Worktable;

namespace Telvanex.Actions
{
    /// <summary>
    /// Describes a point in the protocol where a statement text is displayed.
    /// </summary>
    public class StatementAction : ActionBase
    {
        /// <summary>
        /// Shown unchanged as CurrentState every time the UI is prepared, so a repeated run shows
        /// the same statement.
        /// </summary>
        private readonly string text;

        /// <summary>
        /// Initializes an instance of <see cref="StatementAction"/>.
        /// </summary>
        /// <param name="name">Name of the action.</param>
        /// <param name="text">Text to display in the <see cref="ActionBase.CurrentState"/> property.</param>
        /// <param name="showOkButton">True to display the OK button.</param>
        public StatementAction(string name, string text, bool showOkButton) : base(name)
        {
            this.text = text;
            this.IsRepeatable = true;
            this.ShowOkButton = showOkButton;
        }


        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            // Assigned after base.PrepareUI, so the statement is the last value this method gives
            // CurrentState.
            CurrentState = text;
        }
    }
}
