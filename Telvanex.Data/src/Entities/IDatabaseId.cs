namespace Telvanex.Data.Entities
{
    /// <summary>
    /// Encapsulates the key of a database entity
    /// </summary>
    public interface IDatabaseId
    {
        /// <summary>
        /// Raw integer key of the database row.
        /// </summary>
        int DbKey { get; }
    }
}
