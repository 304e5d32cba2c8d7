/*
 * Sets its own pixel size from DesiredWidth and DesiredHeight through the Scaling VM, again
 * whenever either length, the VM or its scaling changes.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Shared.Units;

namespace Telvanex.Tools
{
    /// <summary>
    /// Shows its content stretched to DesiredWidth × DesiredHeight, converted into overlay pixels by Scaling.
    /// </summary>
    public class ContentScaler : ContentControl
    {
        private ContentScalerVM scaling;
        private Length desiredWidth;
        private Length desiredHeight;

        public ContentScaler()
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
        }

        public ContentScalerVM Scaling
        {
            get => scaling;
            set
            {
                // Unsubscribing from the old VM stops a replaced scaling from still resizing this
                // control.
                if (scaling != null)
                    scaling.ScalingChanged -= OnScalingChanged;
                scaling = value;
                if (scaling != null)
                {
                    scaling.ScalingChanged += OnScalingChanged;
                    // Previews let mouse input pass through; setting Scaling to null leaves hit
                    // testing as it was.
                    IsHitTestVisible = !scaling.IsPreview;
                }
                UpdateSize();
            }
        }

        public Length DesiredWidth
        {
            get => desiredWidth;
            set { desiredWidth = value; UpdateSize(); }
        }

        public Length DesiredHeight
        {
            get => desiredHeight;
            set { desiredHeight = value; UpdateSize(); }
        }

        /// <summary>
        /// BeginInvoke queues the resize on this control's dispatcher, whatever thread raises
        /// ScalingChanged.
        /// </summary>
        private void OnScalingChanged() => Dispatcher.BeginInvoke(UpdateSize);

        private void UpdateSize()
        {
            // Without a VM, Width and Height keep their last values.
            if (scaling == null)
                return;
            Width = scaling.ToPxWidth(desiredWidth);
            Height = scaling.ToPxHeight(desiredHeight);
        }
    }
}
