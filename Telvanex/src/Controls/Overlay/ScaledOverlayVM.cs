/*
 * Holds free-form content for the scaled video overlay and keeps the visible subset in step with
 * it. AddContent turns a world position plus offset into a screen point, stores the item,
 * subscribes to its changes and refilters. RemoveContent reverses this. When the view changes,
 * UpdateVisibleElements first moves every item to its new screen point and then refilters. A
 * change to an item's Offset moves just that item.
 */
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Principal;
using System.Windows;

namespace Telvanex.Controls.Overlay
{
    public class ScaledOverlayVM : OverlayVM
    {
        /// <summary>
        /// Full set of content, changed in place. Only the visible list is rebuilt and replaced.
        /// </summary>
        private readonly IList<ScaledContent> scaledContents = new List<ScaledContent>();
        private IList<ScaledContent> visibleScaledContents = new List<ScaledContent>();

        public ScaledOverlayVM(DisplayManager displayManager, DeviceManager deviceManager, Worktable.Worktable worktable, ToolPool toolPool, InstrumentController.InstrumentController instrumentController)
            : base(displayManager, deviceManager, worktable, toolPool, instrumentController, VideoToolMode.Scaled)
        {
        }

        /// <summary>
        /// The setter swaps in a whole new list and raises the change, so bindings pick up the new
        /// instance.
        /// </summary>
        public IList<ScaledContent> VisibleScaledContents
        {
            get => visibleScaledContents;
            private set
            {
                visibleScaledContents = value;
                NotifyPropertyChanged(nameof(VisibleScaledContents));
            }
        }

        public ScaledContent AddContent(ContentScaler content, Pos2D pos)
        {
            // A zero offset places the content exactly at the world position.
            return AddContent(content, pos, new Vector2D(Length.Zero, Length.Zero));
        }

        public ScaledContent AddContent(ContentScaler content, Pos2D pos, Vector2D offset)
        {
            // The screen point depends on the current parent scale mode and display state, so it
            // is only right until the view changes next. RecalculateContentPosition corrects it
            // then.
            Point point = ScaledElement.CalcScaledPoint(pos, offset, worktable, parentScaleMode, displayManager);
            ScaledContent scaledContent = new ScaledContent(point, content, pos, offset);
            scaledContent.PropertyChanged += ScaledContent_PropertyChanged;

            scaledContents.Add(scaledContent);
            VisibleScaledContents = GetVisibleElements(scaledContents);
            return scaledContent;
        }

        public void RemoveContent(ScaledContent content)
        {
            // A null argument removes nothing, but the visible list is still rebuilt.
            if (content != null)
            {
                content.PropertyChanged -= ScaledContent_PropertyChanged;
                scaledContents.Remove(content);
            }
            VisibleScaledContents = GetVisibleElements(scaledContents);
        }

        protected override void UpdateVisibleElements()
        {
            // Start points are refreshed before filtering, so the filter works on positions that
            // match the current view.
            RecalculateContentPosition();
            VisibleScaledContents = GetVisibleElements(scaledContents);
        }

        private void RecalculateContentPosition()
        {
            // Loops over a copy, so a change to scaledContents during the loop cannot break the
            // enumeration.
            foreach (ScaledContent scaledContent in scaledContents.ToList())
            {
                scaledContent.UpdateStartPoint(worktable, parentScaleMode, displayManager);
            }
        }

        private void ScaledContent_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Offset changes move the item. All other property changes are ignored.
            if (e.PropertyName == nameof(ScaledContent.Offset))
            {
                ((ScaledContent) sender).UpdateStartPoint(worktable, parentScaleMode, displayManager);
            }
        }
    }
}
