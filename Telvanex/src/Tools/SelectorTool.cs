/*
 * Wraps a Selector overlay on the video view as a tool, turning its normalized position into
 * physical lengths and passing its events on. The selector is built lazily, either when the view
 * asks for the visual or inside the setters, which marshal creation and the change onto the UI
 * thread through the dispatcher. Reading goes from a normalized offset to video pixels, using the
 * feed's pixel size, and then to lengths through the display manager. Writing goes the other way,
 * from micrometers to a fraction of the feed's extent. Each successful Show puts the offset back
 * to zero.
 */
using Telvanex.Base.Controls;
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Shared.Units;
using System;
using System.Windows;

namespace Telvanex.Tools
{
    public class SelectorTool : VideoTool
    {
        private readonly InstrumentController.InstrumentController instrumentController;
        private readonly DisplayManager displayManager;
        private readonly VideoFeed videoFeed;

        /// <summary>
        /// Null until CreateSelectorIfNull runs, which GetVisual and the dispatcher-based setters
        /// call first.
        /// </summary>
        private Selector? selector;
        /// <summary>
        /// Both events carry the offset as lengths, read through GetSelectorOffset when the
        /// selector raises them.
        /// </summary>
        public event EventHandler<PositionSelectedEventArgs>? PositionSelected;
        public event EventHandler<PositionSelectedEventArgs>? LeftMouseButtonUp;

        public SelectorTool(ToolPool toolPool, InstrumentController.InstrumentController instrumentController, DisplayManager displayManager, VideoFeed videoFeed, bool isIndependent) : base(toolPool, VideoToolMode.Unscaled, "Selector", isIndependent)
        {
            this.instrumentController = instrumentController;
            this.displayManager = displayManager;
            this.videoFeed = videoFeed;
        }

        /// <summary>
        /// Builds the selector on the first call and reuses it afterwards, so settings made
        /// before the view asked for it are kept.
        /// </summary>
        internal override UIElement GetVisual()
        {
            CreateSelectorIfNull();
            return selector!;
        }

        private void CreateSelectorIfNull()
        {
            if (selector == null)
            {
                // When video is ready the selector is given the instrument controller; otherwise
                // it is built without it.
                selector = instrumentController.IsVideoReady ? new Selector(instrumentController) : new Selector();
                // The handlers are attached here only, so they are subscribed once per selector
                // instance.
                selector.PositionSelected += Selector_PositionSelected;
                selector.LeftMouseButtonUp += Selector_LeftMouseButtonUp;
            }
        }

        private void CreateSelector()
        {
            selector = instrumentController.IsVideoReady ? new Selector(instrumentController) : new Selector();
            selector.PositionSelected += Selector_PositionSelected;
            selector.LeftMouseButtonUp += Selector_LeftMouseButtonUp;
        }

        private void Selector_PositionSelected(object sender, EventArgs e)
        {
            // The offset is read at the moment of the event, so subscribers get the position after
            // the move.
            PositionSelected?.Invoke(
                this,
                new PositionSelectedEventArgs(GetSelectorOffset()));
        }

        private void Selector_LeftMouseButtonUp(object sender, EventArgs e)
        {
            LeftMouseButtonUp?.Invoke(
                this,
                new PositionSelectedEventArgs(GetSelectorOffset()));
        }

        public void SetSelectorOffsetSafe(Vector2D offset)
        {
            // Creation and the update are two synchronous dispatcher calls, so the selector exists
            // on the UI thread before the offset is written.
            Application.Current.Dispatcher.Invoke(() => CreateSelectorIfNull());
            Application.Current.Dispatcher.Invoke(() => {
                SetSelectorOffset(offset);
                var newOffset = GetSelectorOffset(); // we convert to pixel and then back to um, which results in our number being replaced by the rounded value 
            });
        }

        public override bool Show()
        {
            if (!base.Show())
            {
                return false;
            }
            // A failed base.Show returns early and leaves the offset unchanged.
            ResetOffset();
            return true;
        }

        public void SetSelectionStyle(SelectorStyle style)
        {
            Application.Current.Dispatcher.Invoke(() => CreateSelectorIfNull());
            // Style and movability are kept on the one selector instance, so they still apply when
            // GetVisual later returns it.
            Application.Current.Dispatcher.Invoke(() => selector!.SelectorStyle = style);
        }

        public void SetIsMovable(bool isMovable)
        {
            Application.Current.Dispatcher.Invoke(() => CreateSelectorIfNull());
            Application.Current.Dispatcher.Invoke(() => selector!.IsMovable = isMovable);
        }

        /// <summary>
        /// Passes true, which reads the offset at a fixed 100% zoom, then converts each pixel axis
        /// to a length through the display manager.
        /// </summary>
        public Vector2D GetSelectorOffset()
        {
            var v = GetSelectorPxOffset(true);

            var xOffset = displayManager.PxToWidth(v.X);
            var yOffset = displayManager.PxToHeight(v.Y);

            return new Vector2D(xOffset, yOffset);
        }

        /// <summary>
        /// True passes a fixed 100% percentage, and false passes the controller's current
        /// DigitalZoom. Throws InvalidOperationException before the selector exists, and
        /// ApplicationException when the selector returns no normalized offset.
        /// </summary>
        public Vector GetSelectorPxOffset(bool shouldZoomEffectTheResult)
        {
            if(selector == null)
            {
                throw new InvalidOperationException("cannot read offset from hidden selector");
            }

            Vector? off;
            if (shouldZoomEffectTheResult)
            {
                off = selector.GetNormalizedOffset(new QuantifiedValuePercentage("Zoom effects pixel size", Percentage.FromPercent(100)));
            }
            else
            {
                off = selector.GetNormalizedOffset(instrumentController.DigitalZoom);
            }

            if (off is null)
            {
                throw new ApplicationException("Error while reading selector's position");
            }

            // The normalized offset is scaled by the feed's pixel size, e.g. X 0.25 on a feed 640
            // pixels wide gives 160 px.
            double xOffset = off.Value.X * videoFeed.VideoPixelWidth;
            double yOffset = off.Value.Y * videoFeed.VideoPixelHeight;

            return new Vector(xOffset, yOffset);
        }

        private void ResetOffset()
        {
            // Zero length on both axes gives a normalized offset of (0, 0).
            SetSelectorOffset(new Vector2D(Length.Zero, Length.Zero));
        }

        private void SetSelectorOffset(Vector2D offset)
        {
            // The feed's full extent as lengths; dividing the requested micrometers by it gives
            // the fraction, e.g. 50 µm on a 200 µm wide frame gives X = 0.25.
            var width = displayManager.PxToWidth(videoFeed.VideoPixelWidth);
            var height = displayManager.PxToHeight(videoFeed.VideoPixelHeight);

            var posN = new Vector { X = offset.X.ToMicrometer() / width.ToMicrometer(), Y = offset.Y.ToMicrometer() / height.ToMicrometer() };

            var ok = selector!.TrySetNormalizedOffset(posN);

            // A rejected offset throws instead of leaving the selector where it was without
            // notice.
            if (!ok)
            {
                throw new ApplicationException("Unable to set probe offset");
            }
        }

        /// <summary>
        /// Carries the selector offset as lengths, not pixels.
        /// </summary>
        public class PositionSelectedEventArgs
        {
            public PositionSelectedEventArgs(Vector2D offset)
            {
                Offset = offset;
            }

            public Vector2D Offset { get; }
        }
    }
}
