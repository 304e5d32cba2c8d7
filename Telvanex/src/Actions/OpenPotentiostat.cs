/*
 * Shows the potentiostat tool while the user sets it up, then restores its earlier visibility.
 * PrepareUI records in hideTool whether it opened the tool itself. ResetUI hides the tool only in
 * that case, so a tool that was already open stays open.
 */
using System;
using System.Linq;
using Telvanex.Devices;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;

namespace Telvanex.Actions
{
    public class OpenPotentiostat : ActionBase
    {
        private bool hideTool = false;

        public OpenPotentiostat() : base("Set Up Potentiostat")
        {
            this.IsRepeatable= true;
        }

        protected override void PrepareUI(Environment env)
        {
            base.PrepareUI(env);

            CurrentState = "Select the desired printing solution and the value of potential from the potentiostat tool.";
            var tool = env.ToolPool.GetTool<PotentiostatUtensil>();
            if (tool.IsActive)
            {
                this.hideTool = false;
                return;
            }

            this.hideTool = true;
            tool.Show();
        }

        protected override void ResetUI(Environment env)
        {
            if (this.hideTool)
            {
                env.ToolPool.GetTool<PotentiostatUtensil>().Hide();
            }

            base.ResetUI(env);
        }
    }
}
