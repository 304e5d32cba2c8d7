/*
 * Retracts the head fully, then either releases the probe, or opens the gripper, asks the operator
 * to insert a probe, closes the gripper and checks that a probe is held. The path is fixed at
 * construction from the action's name.
 */
using Telvanex.Devices;
using static Telvanex.Devices.Bot;

namespace Telvanex.Actions.MountCantilever
{
    /// <summary>
    /// Releases the probe from the head's gripper ("Drop Probe") or has the operator put a probe
    /// into the opened gripper and closes it ("Choose Probe", "Grip Probe").
    /// </summary>
    public class ProbeControl : InteractiveAction
    {
        private readonly bool drop;

        public ProbeControl(string name) : base(name)
        {
            // Ordinal, case-sensitive test: "Drop Probe" takes the release path, while "Choose
            // Probe", "Grip Probe" or "drop probe" take the gripping path.
            drop = name.Contains("Drop");
            IsRepeatable = true;
            ShowOkButton = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);
            CurrentState = drop ? "The head retracts and releases the probe." : "The head retracts and opens the gripper for the probe.";
        }

        protected override void PerformAction(Environment e)
        {
            base.PerformAction(e);
            e.DeviceManager.EnsureBotIsPresent();
            Bot bot = e.DeviceManager.Bot;
            bot.MoveZ(SpecialZPositions.FullyRetracted);

            if (drop)
            {
                bot.DropProbe();
                CurrentState = "The probe was released.";
                return;
            }

            bot.OpenGripper();
            AskUser("Close gripper", "Insert the probe into the gripper, then close the gripper.");
            CurrentState = "Closing the gripper...";
            bot.CloseGripper();
            // Presence is read only after CloseGripper; when no probe is found, the throw leaves
            // CurrentState at "Closing the gripper...".
            if (!bot.IsProbePresent())
            {
                throw new System.InvalidOperationException("No probe detected in the gripper.");
            }
            CurrentState = "The probe is mounted.";
        }
    }
}
