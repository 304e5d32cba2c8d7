/*
 * Describes a structural validation problem as an always-failing error entry whose message names
 * the affected object.
 */
using Telvanex.Base.Controls;

namespace Telvanex.PlateEditor.DataTypes
{
    public struct StructuralIssue : IErrorProvider
    {
        public StructuralIssue(string affectedObjectName, string description)
        {
            AffectedObjectName = affectedObjectName;
            Description = description;
        }

        private string AffectedObjectName { get; }
        private string Description { get; }

        /// <summary>
        /// An instance exists only to describe a problem, so it always reports an error.
        /// </summary>
        public bool HasError => true;
        public string ErrorMessage => $"{AffectedObjectName}: {Description}";
    }
}
