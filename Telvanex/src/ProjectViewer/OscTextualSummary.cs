/*
 * Holds a latest value as text and the brush to draw it.
 */
using System.Windows.Media;

namespace Telvanex.ProjectViewer
{
    public class OscTextualSummary
    {
        public string LatestValue { get; set; }

        public Brush TextBrush { get; set; }
    }
}
