/*
 * Asks the controller whether the axes are initialized and stores the answer in a
 * HardstopStateInfo, which HardstopInit reads to either skip or run the hard-stop move.
 */
namespace Telvanex.Actions.InitializeHardware
{
    /// <summary>
    /// Reads from the controller whether the axes are initialized.
    /// </summary>
    public class ReadHwState : ActionBase
    {
        private readonly HardstopStateInfo stateInfo;

        public ReadHwState(HardstopStateInfo stateInfo) : base("Read Hardware State")
        {
            this.stateInfo = stateInfo;
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotIsPresent();
            // This overwrites any earlier value, so the shared state always reflects the latest
            // read.
            stateInfo.AxesInitialized = e.DeviceManager.Bot.AreAxesInitialized(false);
            CurrentState = stateInfo.AxesInitialized ? "The axes are initialized." : "The axes need to be initialized.";
        }
    }
}
