namespace Telvanex.Data.Entities
{
    /// <summary>
    /// Abstraction for a database entity
    /// </summary>
    /// <typeparam name="TSelf">Concrete type reference</typeparam>
    public interface IDatabaseObject<TSelf> where TSelf : IDatabaseObject<TSelf>
    {
        /// <summary>
        /// The id is typed by the entity itself, so the key of one entity type cannot be assigned
        /// to another.
        /// </summary>
        DatabaseId<TSelf> Id { get; }
    }
}
