namespace Telvanex.Controls
{
    using System.Windows;
    using System.Windows.Media;

    /// <summary>
    /// Interaktionslogik für UserControl2.xaml
    /// </summary>
    public partial class UserControl2
    {
	    /// <summary>
	    /// Initializes a new instance of the <see cref="UserControl2"/> class.
	    /// </summary>
	    public UserControl2()
	    {
		    this.InitializeComponent();
	    }


	    protected override void OnRender(DrawingContext dc)
	    {
		    var rectBrush = new SolidColorBrush();
		    rectBrush.Color = Colors.LimeGreen;

		    var rectPen = new Pen(Brushes.Blue, 10.0);

		    // The 10-unit pen is centred on the edges, so the blue stroke reaches 5 units beyond
		    // this rectangle on every side.
		    var rect = new Rect(0, 0, 109 , 39);

		    dc.DrawRectangle(rectBrush, rectPen, rect);
		}
    }
}
