namespace Telvanex.PlateEditor.DataTypes {
    /// <summary>
    /// Visitor pattern interface for visiting a Plate
    /// </summary>
    public interface IPlateVisitor {
        /// <summary>
        /// One overload per node type of the plate hierarchy.
        /// </summary>
        void Visit(UserPlate plate);
        void Visit(ZLayer layer);
        void Visit(Pattern pattern);
    }
}
