/*
 * Holds the points and lines drawn on the video overlay plus the selected point, and raises
 * PropertyChanged after each change, named after the changed property. Readers get array copies,
 * so a caller's enumeration is unaffected by later edits. Worktable derives from it and reuses
 * NotifyPropertyChanged for its own properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Telvanex.Worktable
{
    /// <summary>
    /// Points and lines shown on the video overlay, and the selected point. Every change raises
    /// PropertyChanged with the name of the changed collection.
    /// </summary>
    public class PreviewData : INotifyPropertyChanged
    {
        private readonly List<PreviewPoint> previewPoints = new();
        private readonly List<Tuple<PreviewPoint, PreviewPoint>> previewLines = new();
        private PreviewPoint selectedPreviewPoint;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// ToArray makes a fresh copy on every read, so each access allocates.
        /// </summary>
        public IEnumerable<PreviewPoint> PreviewPoints => previewPoints.ToArray();

        public IEnumerable<Tuple<PreviewPoint, PreviewPoint>> PreviewLines => previewLines.ToArray();

        public PreviewPoint SelectedPreviewPoint
        {
            get => selectedPreviewPoint;
            set
            {
                selectedPreviewPoint = value;
                NotifyPropertyChanged(nameof(SelectedPreviewPoint));
            }
        }

        /// <summary>
        /// Null is ignored.
        /// </summary>
        public void AddPreviewData(PreviewPoint point)
        {
            if (point == null)
                return;
            previewPoints.Add(point);
            NotifyPropertyChanged(nameof(PreviewPoints));
        }

        /// <summary>
        /// Unlike the single-point overload, null entries are kept, and an empty list still raises
        /// the event.
        /// </summary>
        public void AddPreviewData(IList<PreviewPoint> points)
        {
            previewPoints.AddRange(points);
            NotifyPropertyChanged(nameof(PreviewPoints));
        }

        public void RemovePreviewData(PreviewPoint point)
        {
            // Remove returns false for a point not in the list, so nothing changes and no event
            // fires.
            if (point == null || !previewPoints.Remove(point))
                return;
            // Compared by reference; cleared through the property so the selection change is
            // announced before PreviewPoints.
            if (selectedPreviewPoint == point)
                SelectedPreviewPoint = null;
            NotifyPropertyChanged(nameof(PreviewPoints));
        }

        public void RemoveAllPreviewData()
        {
            previewPoints.Clear();
            previewLines.Clear();
            // The setter raises its own event, so a full reset sends three notifications:
            // selection, points, then lines.
            SelectedPreviewPoint = null;
            NotifyPropertyChanged(nameof(PreviewPoints));
            NotifyPropertyChanged(nameof(PreviewLines));
        }

        public void AddPreviewLine(PreviewPoint start, PreviewPoint end)
        {
            previewLines.Add(Tuple.Create(start, end));
            NotifyPropertyChanged(nameof(PreviewLines));
        }

        public void RemovePreviewLines()
        {
            previewLines.Clear();
            NotifyPropertyChanged(nameof(PreviewLines));
        }

        protected void NotifyPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
