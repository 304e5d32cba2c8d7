using System.Windows.Documents;

namespace Telvanex
{
namespace PlateEditor
{
namespace Controls
{
    /// <summary>
    /// Represents a key-value pair, in which the value is visible in a compact tooltip.
    /// </summary>
    public class PropertyPair
    {
        /// <summary>
        /// Gets/sets the key, which is not visible.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// Gets/sets the value, which is visible in the tooltip.
        /// This supports arbitrary inline elements.
        /// </summary>
        public Inline Value { get; set; }
    }
}
}
}
