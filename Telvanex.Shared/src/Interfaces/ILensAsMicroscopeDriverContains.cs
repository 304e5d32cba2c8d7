using System;
using Telvanex.Shared.Units;

namespace Telvanex.Shared.Interfaces {
    /// <summary>
    /// Special drivers can contain a lens. If this is the case a driver is able to implement this interface.
    /// This allows to use it as a <see cref="IMicroscopeDriver"/> type.
    /// </summary>
    public interface ILensAsMicroscopeDriverContains
    {
        /// <summary>
        /// The actual current
        /// </summary>
        Current ActualCurrent { get; set; }

        /// <summary>
        /// The current range
        /// </summary>
        Range<Current> CurrentRange { get; set; }

        /// <summary>
        /// Updates the current
        /// </summary>
        /// <param name="c"></param>
        void SetCurrent(Current c);

        /// <summary>
        /// will be fired when the actual current changed
        /// </summary>
        Action<Current> OnLensCurrentChanged { get; set; }
    }
}
