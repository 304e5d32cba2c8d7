namespace Telvanex.PlateEditor.DataTypes {
    /// <summary>
    /// Required methods for objects that store Patterns
    /// </summary>
    public interface IPatternParent {  
        /// <summary>
        /// Gets a reference to the result bounding rectangle for the containing object
        /// </summary>
        BoundingRect BoundingRect { get; }

        /// <summary>
        /// Removes a pattern from this target
        /// </summary>
        /// <param name="pattern"></param>
        void RemovePattern(Pattern pattern);

        /// <summary>
        /// Raise all PropertyChanged events on the parent container
        /// </summary>
        void OnPatternModified(bool structuralChange);

        /// <summary>
        /// Gets a reference to the parent pattern for the current object context
        /// </summary>
        Pattern GetParentPattern();
    }
}
