using System.Collections.Generic;
using Telvanex.Shared.Units;

namespace Telvanex.Shared.Spectroscopy {
    /// <summary>
    /// A editable list of <see cref="QuantifiedValue"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IEditorList<T> : ICollection<T> where T : QuantifiedValue {
        /// <summary>
        /// duplicates a EditorList.
        /// </summary>
        /// <returns></returns>
        IEditorList<T> Duplicate();
    }
}
