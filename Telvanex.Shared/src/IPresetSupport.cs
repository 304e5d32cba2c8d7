using System.Threading.Tasks;
using Telvanex.Shared.Units;

namespace Telvanex.Shared {
    /// <summary>
    /// Interface to support presets.
    /// </summary>
    /// <remarks>
    /// Since many drivers do support a common method of loading/saving additional settings, this interface provides 
    /// a inversed control approach.
    /// </remarks>
    public interface IPresetSupport : IDriverSettings {
        /// <summary>
        /// Check if the preset can be applied.
        /// </summary>
        /// <param name="preset"></param>
        /// <returns></returns>
        bool CanApply(IDriverPreset preset);
        /// <summary>
        /// Applies the preset asynchronously. Callers should check CanApply first and await the
        /// task before applying another preset.
        /// </summary>
        Task BeginApply(IDriverPreset preset);
        /// <summary>
        /// Create a preset of the current configuration. 
        /// </summary>
        /// <returns>The preset. Returns null, if cannot create a preset.</returns>
        IDriverPreset CreatePreset();
    }
}
