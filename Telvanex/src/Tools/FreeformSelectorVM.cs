/*
 * Holds the latest grid result from FreeFormSelector and exposes it through property-change
 * notification. DesiredPoints flows from here to the control, while OnPointsAdded pushes the
 * computed count, area, spacing and rect back. SetControl gives it the control whose size converts
 * the stored canvas positions into screen-relative coordinates.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Telvanex.Devices;

namespace Telvanex.Tools
{
    public class FreeFormSelectorVM : INotifyPropertyChanged
    {
        private int points;
        private double surfacePx;
        private double desiredPoints;
        private FreeFormSelector selector;
        private IEnumerable<Point> canvasPositions;
        private bool tooManyPoints;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool TooManyPoints
        {
            get
            {
                return tooManyPoints;
            }
            set
            {
                tooManyPoints = value;
                NotifyPropertyChanged();
            }
        }

        public double DesiredPoints
        {
            get
            {
                return desiredPoints;
            }
            set
            {
                // Notifies even when the value is unchanged; the control filters out unchanged
                // values.
                desiredPoints = value;
                NotifyPropertyChanged();
            }
        }

        public int Points
        {
            get
            {
                return points;
            }
            set
            {
                points = value;
                NotifyPropertyChanged();
            }
        }

        public double SurfacePx
        {
            get
            {
                return surfacePx;
            }
            private set
            {
                surfacePx = value;
                NotifyPropertyChanged();
            }
        }


        /// <summary>
        /// Set from the control's spacing value, without a change notification, like RenderRect and
        /// the stored positions.
        /// </summary>
        internal double EdgeLengthPx
        { get; private set; }

       
        internal void SetControl(FreeFormSelector selector)
        {
            this.selector = selector;
        }

        public Rect RenderRect { get; private set; }

        /// <summary>
        /// Stores the positions and rect first, then sets the notifying properties, with
        /// TooManyPoints last.
        /// </summary>
        internal void OnPointsAdded(int actualPointsCount, double edgeLengthPx, double surfacePx, Rect renderRect, IEnumerable<Point> canvasPositions, bool tooManyPoints)
        {
            this.canvasPositions = canvasPositions;
            Points = actualPointsCount;
            SurfacePx = surfacePx;
            EdgeLengthPx = edgeLengthPx;
            RenderRect = renderRect;
            TooManyPoints = tooManyPoints;
        }

        /// <summary>
        /// Maps canvas pixels to fractions of the control size centered on 0, with Y pointing up.
        /// Example: a 200×100 control and point (150, 25) give (0.25, 0.25). SetControl and
        /// OnPointsAdded must have run first, since both fields start null.
        /// </summary>
        internal IEnumerable<Point> GetPointsRelativeToScreenCenter()
        {
            var width = selector.ActualWidth;
            var height = selector.ActualHeight;
            var xCorrection = -0.5;
            var yCorrection = 0.5;
            var relativePoints = new List<Point>();
            foreach (var point in canvasPositions)
            {
                relativePoints.Add(new Point(point.X/width + xCorrection, point.Y/-height + yCorrection));
            }
            return relativePoints;
        }

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
