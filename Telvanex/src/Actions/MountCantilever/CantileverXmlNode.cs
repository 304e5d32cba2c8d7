/*
 * Copies an XML element's name and text, and takes its display name and unit from the DisplayName
 * and Unit attributes, with the element name as the fallback display name.
 */
using System;
using System.Xml;

namespace Telvanex.Actions.MountCantilever
{
    public class CantileverXmlNode
    {
        public CantileverXmlNode(XmlNode node)
        {
            Name = node.Name;
            InnerText = node.InnerText;

            var displayName = node.Attributes["DisplayName"];
            var unit = node.Attributes["Unit"];
            DisplayName = displayName == null ? Name : displayName.Value;

            // A non-empty unit is joined to the text with no separator: text "5" with Unit "nm"
            // gives "5nm". Otherwise Unit stays null.
            if (unit != null && !String.IsNullOrEmpty(unit.Value))
            {
                InnerText += unit.Value;
                Unit = unit.Value;
            }
        }

        public string DisplayName { get; }
        public string Name { get; }
        public string InnerText { get; }
        public string Unit { get; }
    }
}
