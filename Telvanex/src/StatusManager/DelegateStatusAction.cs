/*
 * Execute hands the message straight to the delegate given at construction, so one class serves
 * any status button.
 */
using System;

namespace Telvanex.StatusManager
{
    public class DelegateStatusAction : StatusAction
    {
        private readonly Action<StatusMessage> action;

        public DelegateStatusAction(string caption, string toolTip, Action<StatusMessage> action) : base(caption, toolTip)
        {
            this.action = action;
        }

        public override void Execute(StatusMessage msg) => action(msg);
    }
}
