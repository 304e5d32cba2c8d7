/*
 * Immutable record of a cantilever's type name, width, length, optional sensitivity and spring
 * constant, and contact geometry, all set once in the constructor.
 */
using Telvanex.Shared.Units;

namespace Telvanex.Shared.Data
{
    public class CantileverInfo
    {
        public enum ContactTypes
        {
            /// <summary>
            /// Values start at 1, so default(ContactTypes) is 0 and matches no named member.
            /// </summary>
            Sphere2Sphere = 1,
            Sphere2Plane = 2,
            Pyramid2Plane = 3
        };

        public CantileverInfo(string typeName, Length width, Length length, double? sensitivity, double? springConstant, ContactTypes contactType)
        {
            TypeName = typeName;
            Width = width;
            Length = length;
            Sensitivity = sensitivity;
            SpringConstant = springConstant;
            ContactType = contactType;
        }

        public string TypeName { get; }
        public Length Width { get; }
        public Length Length { get; }
        /// <summary>
        /// Nullable, and the constructor stores null as given without substituting a default.
        /// </summary>
        public double? Sensitivity { get; }
        public double? SpringConstant { get; }
        public ContactTypes ContactType { get; }
    }
}
