using Telvanex.Tools;

namespace Telvanex.Actions
{
    /// <summary>
    /// Opens the wash tool, with which the operator washes the head nose in the wells.
    /// </summary>
    public class GoToWashTool : ActionBase
    {
        public GoToWashTool() : base("Wash")
        {
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = "Wash the head nose with the wash tool, then press OK.";
            e.ToolPool.GetTool<WashUtensil>().ShowForNoseCleaning();
        }

        protected override void ResetUI(Environment e)
        {
            e.ToolPool.GetTool<WashUtensil>().Hide();
            base.ResetUI(e);
        }
    }
}
