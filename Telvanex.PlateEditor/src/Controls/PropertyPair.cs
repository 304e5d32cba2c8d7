/*
 * Holds a key paired with a rich-text inline value for display.
 */
using System.Windows.Documents;

namespace Telvanex.PlateEditor.Controls
{
    public class PropertyPair
    {
        public string? Key { get; set; }
        public Inline? Value { get; set; }
    }
}
