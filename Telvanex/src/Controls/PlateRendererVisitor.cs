using System.Windows.Controls;
using System.Windows.Media;
using Telvanex.Base.Plates;

namespace Telvanex.Controls
{
    /// <summary>
    /// Draws a user plate on a canvas in millimetres: the plate as one rectangle of the plate size
    /// and every repetition of each shape pattern, point patterns as small dots. Plate Y grows
    /// upwards, canvas Y downwards. Points inside shapes are not drawn, so every child besides the
    /// plate is a well.
    /// </summary>
    public class PlateRendererVisitor : IPlateVisitor
    {
        private const double PointDiameter = 0.5;
        private readonly Canvas canvas;
        private readonly Brush plateFill;
        private readonly Brush shapeFill;
        private double plateHeight;
        private Pattern pattern;
        private Shape lastShape;

        public PlateRendererVisitor(Canvas canvas) : this(canvas, Brushes.WhiteSmoke, Brushes.LightSteelBlue)
        {
        }

        protected PlateRendererVisitor(Canvas canvas, Brush plateFill, Brush shapeFill)
        {
            this.canvas = canvas;
            this.plateFill = plateFill;
            this.shapeFill = shapeFill;
        }

        public bool IsCancelled => false;

        public void Visit(UserPlate element)
        {
            double width = element.Size.X.ToMillimeter();
            plateHeight = element.Size.Y.ToMillimeter();
            canvas.Width = width;
            canvas.Height = plateHeight;
            Add(new System.Windows.Shapes.Rectangle { Fill = plateFill, Stroke = Brushes.Gray, StrokeThickness = 0.3 },
                width / 2, plateHeight / 2, width, plateHeight);
        }

        public void Visit(ZLayer element)
        {
        }

        public void Visit(Pattern element)
        {
            // A shape's own point pattern is placed relative to the shape and is not drawn.
            pattern = ReferenceEquals(element, lastShape?.Points) ? null : element;
        }

        public void Visit(Shape element)
        {
            lastShape = element;
            double w = element.Size.X.ToMillimeter();
            double h = element.Size.Y.ToMillimeter();
            AddRepetitions(() => element is Ellipse
                ? new System.Windows.Shapes.Ellipse { Fill = shapeFill, Stroke = Brushes.Gray, StrokeThickness = 0.2 }
                : new System.Windows.Shapes.Rectangle { Fill = shapeFill, Stroke = Brushes.Gray, StrokeThickness = 0.2 }, w, h);
        }

        public void Visit(Point element)
        {
            AddRepetitions(() => new System.Windows.Shapes.Ellipse { Fill = Brushes.Black }, PointDiameter, PointDiameter);
        }

        private void AddRepetitions(System.Func<System.Windows.Shapes.Shape> create, double w, double h)
        {
            if (pattern == null)
            {
                return;
            }
            for (int y = 1; y <= pattern.YRepetition; y++)
            {
                for (int x = 1; x <= pattern.XRepetition; x++)
                {
                    var center = pattern.GetOrigin(x, y);
                    Add(create(), center.X.ToMillimeter(), plateHeight - center.Y.ToMillimeter(), w, h);
                }
            }
        }

        private void Add(System.Windows.Shapes.Shape shape, double centerX, double centerY, double w, double h)
        {
            shape.Width = w;
            shape.Height = h;
            Canvas.SetLeft(shape, centerX - w / 2);
            Canvas.SetTop(shape, centerY - h / 2);
            canvas.Children.Add(shape);
        }
    }

    /// <summary>
    /// Draws the areas the tip can reach (the plate's shapes) over a transparent plate.
    /// </summary>
    public class OverlayPlateRendererVisitor : PlateRendererVisitor
    {
        public OverlayPlateRendererVisitor(Canvas canvas)
            : base(canvas, Brushes.Transparent, new SolidColorBrush(Color.FromArgb(0x60, 0x00, 0xC0, 0x00)))
        {
        }
    }
}
