namespace Telvanex.ProjectViewer
{
    #region Using directives.
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    #endregion

    /// <summary>
    /// Interaction logic for SingleSpecItem.xaml.
    /// </summary>
    public partial class SingleSpecItem : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SingleSpecItem"/> class.
        /// </summary>
        public SingleSpecItem()
        {
            // Loads the markup for this control.
            this.InitializeComponent();
        }

        /// <summary>
        /// Determines a new brush for the item's backward curve stroke.
        /// </summary>
        public Brush BwdCurveColor
        {
            // Unset values fall back to the registered defaults: orange for backward, light blue
            // for forward, and a thickness of 1.
            get { return (Brush)this.GetValue(BwdCurveColorProperty); }
            // Bindings and styles call SetValue directly and bypass this setter, so logic added
            // here would not run for them.
            set { this.SetValue(BwdCurveColorProperty, value); }
        }

        /// <summary>
        /// Determines a new brush for the item's forward curve stroke.
        /// </summary>
        public Brush FwdCurveColor
        {
            get { return (Brush)this.GetValue(FwdCurveColorProperty); }
            set { this.SetValue(FwdCurveColorProperty, value); }
        }

        /// <summary>
        /// Determines the stroke thickness of the item's forward and backward curve stroke.
        /// </summary>
        public int CurveStrokeThickness
        {
            // The default 1 is an int literal, matching the registered type int. A default of
            // another type makes Register throw.
            get { return (int)this.GetValue(CurveStrokeThicknessProperty); }
            set { this.SetValue(CurveStrokeThicknessProperty, value); }
        }

        /// <summary>
        /// Defines the dependency property for the item's backward curve brush.
        /// </summary>
        public static readonly DependencyProperty BwdCurveColorProperty =
          DependencyProperty.Register("BwdCurveColor", typeof(Brush), typeof(SingleSpecItem), new PropertyMetadata(Brushes.Orange));

        /// <summary>
        /// Defines the dependency property for item's forward curve brush.
        /// </summary>
        public static readonly DependencyProperty FwdCurveColorProperty =
          DependencyProperty.Register("FwdCurveColor", typeof(Brush), typeof(SingleSpecItem), new PropertyMetadata(Brushes.LightBlue));

        /// <summary>
        /// Defines the dependency property for the stroke thickness of the item's forward and backward curve brush.
        /// </summary>
        public static readonly DependencyProperty CurveStrokeThicknessProperty =
          DependencyProperty.Register("CurveStrokeThickness", typeof(int), typeof(SingleSpecItem), new PropertyMetadata(1));
    }
}
