/*
 * A WPF shape whose geometry is an ellipse centred at (50,50) with radii 45 and 20, but whose
 * OnRender paints only a fixed 109 by 39 lime-green rectangle with a 10-wide blue outline.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Telvanex.Shapes
{
  public class DrawableShape: Shape
  {


    public DrawableShape() {Stretch = Stretch.Fill;}

    protected override Geometry DefiningGeometry
    {
      get {return new EllipseGeometry(new System.Windows.Point(50,50), 45,20);
      }
    }

  protected override void OnRender(DrawingContext dc)
  {
    SolidColorBrush solid=new SolidColorBrush();
            solid.Color=Colors.LimeGreen;
    Pen blue = new(Brushes.Blue,10);
            Rect r = new(0,0,109,39);
            dc.DrawRectangle(solid, blue, r);
  }

  }
}
