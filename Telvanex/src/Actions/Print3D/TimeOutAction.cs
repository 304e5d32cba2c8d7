namespace Telvanex.Actions.Print3D
{
    /// <summary>
    /// What a print does when one of its time-outs runs out; shown under its display name.
    /// </summary>
    public class TimeOutAction
    {
        private readonly string displayName;

        public TimeOutAction(Action action, string displayName = "", string description = "", bool isDefault = false)
        {
            Action = action;
            this.displayName = displayName;
        }

        public Action Action { get; }

        public override string ToString()
        {
            return displayName;
        }
    }
}
