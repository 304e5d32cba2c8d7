/*
 * A sortable script category: both CompareTo overloads order by DisplayOrder alone, so equal
 * orders compare as 0 whatever the names. A null or non-category argument throws.
 */
using System;

namespace Telvanex.Actions
{
    public class ScriptCategory : IComparable<ScriptCategory>, IComparable
    {
        public ScriptCategory(int displayOrder, string name)
        {
            DisplayOrder = displayOrder;
            Name = name;
        }

        public int DisplayOrder { get; }
        public string Name { get; }

        public int CompareTo(object? obj)
        {
            return CompareTo((ScriptCategory)obj!);
        }

        public int CompareTo(ScriptCategory? other)
        {
            return DisplayOrder.CompareTo(other!.DisplayOrder);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
