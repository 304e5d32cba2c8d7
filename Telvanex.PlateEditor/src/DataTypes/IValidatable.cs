namespace Telvanex.PlateEditor.DataTypes {
    /// <summary>
    /// intended to have a parent in a hierarchy that can be validated
    /// </summary>
    public interface IValidatable : IVisitable {
        string Name { get; }
        /// <summary>
        /// Null means not yet validated.
        /// </summary>
        bool? IsInvalid { get; set; }
    }

    /// <summary>
    /// Visitor interface for plate visitor pattern visitable elements
    /// </summary>
    public interface IVisitable {
        void Accept(IPlateVisitor visitor);
    }
}
