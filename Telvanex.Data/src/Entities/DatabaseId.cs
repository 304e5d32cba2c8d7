/*
 * Wraps an int database key in a struct typed by entity, and compares entities by that key alone,
 * so two instances with the same DbKey count as equal whatever their other values.
 */
using Telvanex.Data.Entities;
using System.Collections.Generic;
using System.Diagnostics;

namespace Telvanex.Data.Entities
{
    /// <summary>
    /// Generic typesafe value for indexing database entities
    /// </summary>
    /// <typeparam name="T">Entity type, which implements <see cref="IDatabaseObject{T}.Id"/></typeparam>
    [DebuggerDisplay("{DbKey}")]
    public struct DatabaseId<T> : IDatabaseId where T : IDatabaseObject<T>
    {
        public int DbKey { get; }

        public DatabaseId(int key)
        {
            this.DbKey = key;
        }

        public override string ToString()
        {
            return DbKey.ToString();
        }
    }

    public class DatabaseIdComparer<T> : IEqualityComparer<T> where T : IDatabaseObject<T>
    {
        public static DatabaseIdComparer<T> Default { get; } = new DatabaseIdComparer<T>();

        /// <summary>
        /// Neither argument is checked for null; a null reference entity makes the Id read throw.
        /// </summary>
        public bool Equals(T left, T right)
        {
            return left.Id.DbKey == right.Id.DbKey;
        }

        public int GetHashCode(T obj)
        {
            return obj.Id.DbKey.GetHashCode();
        }
    }
}
