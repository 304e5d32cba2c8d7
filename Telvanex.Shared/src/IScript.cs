using System.Collections.Generic;

namespace Telvanex.Shared {
    /// <summary>
    /// interface for everyone who wants to define a script.
    /// </summary>
    public interface IScript
    {
        /// <summary>
        /// Sort key for listing scripts. A lower value is shown first.
        /// </summary>
        int DisplayOrder { get; }
        string Name { get; }
        IEnumerable<object> Actions { get; }
    }
}
