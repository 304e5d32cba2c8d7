using System.Collections.Generic;
using System.Linq;

namespace Telvanex.Worktable
{
    /// <summary>
    /// The points selected for a run (e.g. mapping), in selection order.
    /// </summary>
    public class PointSequence
    {
        private readonly List<PreviewPoint> points;

        public PointSequence(PreviewPoint point) : this(new[] { point })
        {
        }

        public PointSequence(IEnumerable<PreviewPoint> points)
        {
            this.points = points.ToList();
        }

        public int Count => points.Count;

        public string Name { get; private set; }

        /// <summary>
        /// Starts a run over the sequence under the given name.
        /// </summary>
        public void Initialize(string name)
        {
            Name = name;
        }

        public IEnumerable<PreviewPoint> GetAllPoints() => points;

        /// <summary>
        /// The points still to be visited; a run consumes none before it starts, so these are all
        /// points.
        /// </summary>
        public IEnumerable<PreviewPoint> GetUnconsumedPoints() => points;

        public bool HasUnconsumedPoints => GetUnconsumedPoints().Any();
    }
}
