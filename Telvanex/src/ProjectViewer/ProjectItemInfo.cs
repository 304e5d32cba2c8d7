using System.Collections.Generic;
using System.Windows;

using Telvanex.Data.Entities;
using Telvanex.Shared;

namespace Telvanex.ProjectViewer;

/// <summary>
/// Represents metadata about individual project items.
/// </summary>
public class ProjectItemInfo
{
    public enum ItemTypes
    {
        Unknown = 0,
        Internal,
        SingleSpec,
        Image,
        Cantilever,
        Group,
        Sweep
    }

    /// <summary>
    /// Gets or sets the user type.
    /// </summary>
    public ItemTypes UserType { get; set; }
    /// <summary>
    /// Plain settable property, unlike the get-only Result and Childs.
    /// </summary>
    public DBResult InnerResult { get; set; }
    /// <summary>
    /// Gets the result.
    /// </summary>
    public IResult Result { get; }

    /// <summary>
    /// Gets the childs.
    /// </summary>
    public IEnumerable<ProjectItemInfo> Childs { get; }
}
