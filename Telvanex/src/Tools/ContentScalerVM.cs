using System;
using System.ComponentModel;
using Telvanex.Devices;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// Converts lengths into pixels of the scaled video overlay for a ContentScaler, and tells it
    /// when the conversion changes (pixel size or magnification), unless the scaling is fixed.
    /// A preview is shown only and takes no mouse input.
    /// </summary>
    public class ContentScalerVM : IDisposable
    {
        private readonly DisplayManager displayManager;
        private readonly bool fixScaling;
        private readonly double fixedPxPerMicrometerX;
        private readonly double fixedPxPerMicrometerY;

        public ContentScalerVM(DisplayManager displayManager, bool isPreview = false, bool fixScaling = false)
        {
            this.displayManager = displayManager;
            this.fixScaling = fixScaling;
            IsPreview = isPreview;
            if (fixScaling)
            {
                fixedPxPerMicrometerX = displayManager.DistanceToPxWidth(Length.FromMicrometer(1));
                fixedPxPerMicrometerY = displayManager.DistanceToPxHeight(Length.FromMicrometer(1));
            }
            else
            {
                displayManager.PropertyChanged += DisplayManager_PropertyChanged;
            }
        }

        /// <summary>Raised when lengths map to other pixel sizes than before.</summary>
        public event Action ScalingChanged;

        public bool IsPreview { get; }

        public double ToPxWidth(Length width) => fixScaling ? width.ToMicrometer() * fixedPxPerMicrometerX : displayManager.DistanceToPxWidth(width);

        public double ToPxHeight(Length height) => fixScaling ? height.ToMicrometer() * fixedPxPerMicrometerY : displayManager.DistanceToPxHeight(height);

        public void Dispose()
        {
            displayManager.PropertyChanged -= DisplayManager_PropertyChanged;
        }

        private void DisplayManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ScalingChanged?.Invoke();
        }
    }
}
