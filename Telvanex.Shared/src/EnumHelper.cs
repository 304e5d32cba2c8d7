using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using static System.Enum;

namespace Telvanex.Shared
{
    /// <summary>
    /// Descriptions come from EnumDescriptionAttribute, falling back to the member name.
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// Gets an arbitrary enum value's description
        /// </summary>
        /// <param name="value">enum value</param>
        /// <returns>description</returns>
        /// <exception cref="ArgumentNullException">thrown if the argument is null</exception>
        public static string GetDescription(Enum value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            string description = value.ToString();
            // GetField(value.ToString()) returns null for combined flags or undefined numeric
            // values, whose ToString is not a member name. Those values keep their ToString text
            // as the description.
            FieldInfo field = value.GetType().GetField(description);
            EnumDescriptionAttribute[] attributes = field == null ? null : (EnumDescriptionAttribute[])field.GetCustomAttributes(typeof(EnumDescriptionAttribute), false);
            if (attributes != null && attributes.Length > 0)
            {
                description = attributes[0].Description;
            }
            return description;
        }

        /// <summary>
        /// With a given string this method returns the enum value whose description matches. If no enum value has the passed description, an exception is thrown.
        /// </summary>
        /// <typeparam name="T">the type whose values are checked</typeparam>
        /// <param name="description">the description</param>
        /// <returns>enum value that has the given description</returns>
        /// <exception cref="ArgumentException">thrown if 'description' cannot be matched to a description in enum type T</exception>
        public static T GetValueFromDescription<T>(string description) where T : Enum
        {
            // GetFields also returns value__ for enums. Matching is exact and case-sensitive, and
            // the first declared member with a match wins. A member that has a description is
            // matched only by that description, never by its name.
            foreach (var fi in typeof(T).GetFields())
            {
                if (Attribute.GetCustomAttribute(fi,
                    typeof(EnumDescriptionAttribute)) is EnumDescriptionAttribute attribute)
                {
                    if (attribute.Description == description)
                    {
                        return (T)fi.GetValue(null);
                    }
                }
                else
                {
                    if (fi.Name == description)
                    {
                        return (T)fi.GetValue(null);
                    }
                }
            }
            throw new ArgumentException(@"Not found.", nameof(description));
        }

        /// <summary>
        /// Provides a list of the given enum type's values and their corresponding description.
        /// </summary>
        public static IList ToList(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            ArrayList list = new ArrayList();

            foreach (var item in GetValues(type))
            {
                var element = new Tuple<Enum, string>((Enum)item, GetDescription((Enum)item));
                list.Add(element);
            }

            return list;
        }
    }
}
