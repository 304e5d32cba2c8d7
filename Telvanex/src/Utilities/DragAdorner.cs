using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Telvanex.Utilities
{
  /// <summary>
  /// Paints a preview of a dragged item (a brush of the given size) on the adorner layer of
  /// adornedElement, moved by the offsets set with SetOffsets.
  /// </summary>
  public class DragAdorner : Adorner
  {
    private readonly Size size;
    private readonly Brush brush;
    private double left;
    private double top;

    public DragAdorner(UIElement adornedElement, Size size, Brush brush) : base(adornedElement)
    {
      this.size = size;
      this.brush = brush;
      IsHitTestVisible = false;
    }

    /// <summary>
    /// Moves the preview to left/top in the coordinates of the adorned element.
    /// </summary>
    public void SetOffsets(double left, double top)
    {
      this.left = left;
      this.top = top;
      (Parent as AdornerLayer)?.Update(AdornedElement);
    }

    public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
      var result = new GeneralTransformGroup();
      result.Children.Add(base.GetDesiredTransform(transform));
      result.Children.Add(new TranslateTransform(left, top));
      return result;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
      drawingContext.DrawRectangle(brush, null, new Rect(size));
    }
  }
}
