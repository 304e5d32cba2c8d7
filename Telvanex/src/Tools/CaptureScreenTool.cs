using System.Windows.Controls;
using Telvanex.Base.Commands;

namespace Telvanex.Tools
{
    /// <summary>
    /// Instant button that stores the current camera frame through the instrument controller.
    /// </summary>
    internal class CaptureScreenTool : TriggerTool
    {
        public CaptureScreenTool(ToolPool toolPool, InstrumentController.InstrumentController instrumentController, Canvas iconData)
            : base(toolPool, "CaptureScreen", "Capture image", iconData)
        {
            Trigger = new DelegateCmdNoParam(() =>
            {
                var store = instrumentController.StoreCurrentFrame;
                if (store != null && store.CanExecute(null))
                    store.Execute(null);
            });
        }
    }
}
