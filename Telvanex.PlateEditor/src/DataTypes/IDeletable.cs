namespace Telvanex.PlateEditor.DataTypes {
    /// <summary>
    /// interface for a deletable object
    /// </summary>
    public interface IDeletable {
        /// <summary>
        /// remove the object from its parent
        /// </summary>
        void Delete();
    }
}
