/*
 * Positions and builds geometry for a pattern drawn as a circle or rectangle, with all sizes in
 * millimetres. The canvas bottom and left values place the pattern position at the shape's centre,
 * and GetGenerator picks a generator from the shape type. ViewSettings only carries two display
 * switches for a plate view.
 */
using System;
using System.Windows;
using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Controls {
    #region ShapePattern

    /// <summary>
    /// Visible representation of a circular or rectangular pattern
    /// </summary>
    internal class ShapePattern : VisiblePattern {
        #region Constants

        public const double SHAPE_BORDER_THICKNESS = 0.5;

        #endregion

        #region Properties

        public override double UiCanvasBottom {
            get {
                if (Pattern == null) {
                    return 0d;
                }
                // Example: a Y position of 20 mm and a height of 6 mm give a bottom edge at 17 mm.
                return Pattern.YPosition.ToMillimeter() - Pattern.ShapeSizeMM.Height / 2d;
            }
        }

        public override double UiCanvasLeft {
            get {
                if (Pattern == null) {
                    return 0d;
                }
                return Pattern.XPosition.ToMillimeter() - Pattern.ShapeSizeMM.Width / 2d;
            }
        }

        #endregion

        #region Methods

        protected override GeometryGenerator GetGenerator() {
            Size shapeSize = Pattern.ShapeSizeMM;
            switch (Pattern.ShapeType) {
                case ShapeType.Circle:
                    // A circle with unequal width and height yields no generator rather than an
                    // ellipse.
                    if (shapeSize.Width.CompareTo(shapeSize.Height) != 0) {
                        return null;
                    }
                    // The ellipse takes radii, so a 4 mm circle gets 2 mm; the rectangle takes
                    // full sizes.
                    return new EllipseGenerator(shapeSize.Width / 2d, shapeSize.Height / 2d);
                case ShapeType.Rectangle:
                    return new RectangleGenerator(shapeSize.Width, shapeSize.Height);
                default:
                    throw new ArgumentOutOfRangeException("ShapeType");
            }
        }

        #endregion
    }

    #endregion

    #region ViewSettings

    /// <summary>
    /// Class to package the display settings for a PlateView
    /// </summary>
    public class ViewSettings {
        #region Properties

        public bool ShowOrigins { get; set; }
        public bool ShowPoints { get; set; }

        #endregion
    }

    #endregion
}
