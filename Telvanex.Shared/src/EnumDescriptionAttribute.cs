using System;

namespace Telvanex.Shared {
    /// <summary>
    /// The text EnumHelper shows for an enum member instead of its name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EnumDescriptionAttribute : Attribute {
        public EnumDescriptionAttribute(string description) {
            Description = description;
        }

        public string Description { get; }
    }
}
