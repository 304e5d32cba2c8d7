using Telvanex.Shared.Units;

namespace Telvanex.Worktable
{
    /// <summary>
    /// A position marked on the video overlay (a selected measuring point).
    /// </summary>
    public class PreviewPoint
    {
        public PreviewPoint(Pos2D position)
        {
            Position = position;
        }

        public Pos2D Position { get; }
    }
}
