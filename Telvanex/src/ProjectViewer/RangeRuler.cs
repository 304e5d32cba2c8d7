/*
 * A ruler control that draws a bordered strip with tick marks and numeric labels for the interval
 * in PlottedRange, along one side of a plot. Change handlers for orientation, text colour and
 * range request a redraw. A LayoutUpdated handler caches the rendered size in ActualSize and
 * redraws when that size changes. OnRender reads only the cached size and gets pairs of tick value
 * and pixel offset from HelperFunctions. It then places each tick mark and label according to the
 * orientation. Layout gives the ruler a 40-pixel thickness across its axis and the offered length
 * along it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

using Telvanex.Shared;

namespace Telvanex.ProjectViewer;

public class RangeRuler : FrameworkElement
{
    /// <summary>
    /// Equals the registered default of PlottedRange. Redraw requests are ignored while the range
    /// still equals it.
    /// </summary>
    private static readonly Interval nullInterval = new(0, 0);

    /// <summary>
    /// When true, ticks come from HelperFunctions.TickMakerOffset instead of TickMaker. This
    /// property has no change handler, so a change shows on the next render.
    /// </summary>
    public static readonly DependencyProperty UseSmartTicksProperty = DependencyProperty.Register(nameof(UseSmartTicks),
        typeof(bool), typeof(RangeRuler), new PropertyMetadata(false));

    public static readonly DependencyProperty RulerTextColorProperty = DependencyProperty.Register(nameof(RulerTextColor),
        typeof(Brush), typeof(RangeRuler), new PropertyMetadata(Brushes.WhiteSmoke, OnRulerTextColorPropertyChanged));

    /// <summary>
    /// OnRender draws the default Center like a horizontal ruler, but MeasureOverride and
    /// ArrangeOverride throw for it, so a side must be set before layout.
    /// </summary>
    public static readonly DependencyProperty RulerOrientationProperty =
        DependencyProperty.Register(nameof(RulerOrientation), typeof(AxisOrientation), typeof(RangeRuler),
            new PropertyMetadata(AxisOrientation.Center, OnRulerOrientationPropertyChanged));


    public static readonly DependencyProperty PlottedRangeProperty = DependencyProperty.Register(nameof(PlottedRange), typeof(Interval),
        typeof(RangeRuler), new PropertyMetadata(new Interval(0, 0), OnPlottedRangePropertyChanged));

    private readonly Pen intervalLine;
    private readonly Pen rectangleBorder;

    public RangeRuler()
    {
        intervalLine = new Pen(Brushes.Azure, 1.0);
        var converter = new BrushConverter();
        // The hex string is parsed into the border brush, and the result is cast to
        // SolidColorBrush.
        var color = (SolidColorBrush)converter.ConvertFromString("#FFBBBBFF");
        rectangleBorder = new Pen(color, 1.0);
        // Aliased edges keep the 1-pixel ticks and border sharp instead of blending them across
        // two pixels.
        SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
        // OnRender relies on ActualSize, which only this handler updates. Until the first layout
        // pass it stays 0 by 0, and nothing is drawn.
        LayoutUpdated += RangeRuler_LayoutUpdated;
    }

    /// <summary>
    /// Gets or sets the actual size.
    /// </summary>
    private Size ActualSize { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether  use smart ticks.
    /// </summary>
    public bool UseSmartTicks
    {
        get => (bool)GetValue(UseSmartTicksProperty);
        set => SetValue(UseSmartTicksProperty, value);
    }

    /// <summary>
    /// Gets or sets the ruler text color.
    /// </summary>
    public Brush RulerTextColor
    {
        get => (Brush)GetValue(RulerTextColorProperty);
        set => SetValue(RulerTextColorProperty, value);
    }

    /// <summary>
    /// Get sor sets the ruler orientation.
    /// </summary>
    public AxisOrientation RulerOrientation
    {
        get => (AxisOrientation)GetValue(RulerOrientationProperty);
        set => SetValue(RulerOrientationProperty, value);
    }

    /// <summary>
    /// Gets or sets the plotted range.
    /// </summary>
    public Interval PlottedRange
    {
        get => (Interval)GetValue(PlottedRangeProperty);
        set => SetValue(PlottedRangeProperty, value);
    }

    private static void OnRulerOrientationPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (RangeRuler)dependencyObject;
        ctrl.OrientateRuler();
    }

    private static void OnRulerTextColorPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (RangeRuler)dependencyObject;
        ctrl.SetTextColor();
    }

    private static void OnPlottedRangePropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (RangeRuler)dependencyObject;
        ctrl.InitializeRange();
    }

    private void RangeRuler_LayoutUpdated(object? sender, EventArgs e)
    {
        // The doubles are compared exactly, so any change in rendered size, however small,
        // triggers a redraw.
        if (ActualWidth != ActualSize.Width || ActualHeight != ActualSize.Height)
        {
            ActualSize = new Size(ActualWidth, ActualHeight);
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // Returns when either dimension is zero, which includes the state before the first
        // LayoutUpdated.
        if (ActualSize.Height * ActualSize.Width == 0) return;
        if (double.IsNaN(PlottedRange.Range)) return;
        //Border radius and rectangle size
        double size = rectangleBorder.Thickness / 2;
        // Insets the border by half the pen thickness so the stroke lies fully inside the control.
        // A 1-pixel pen gives a rectangle from (0.5, 0.5) to (W-0.5, H-0.5).
        var rect = new Rect(new Point(size, size), new Point(ActualSize.Width - size, ActualSize.Height - size));
        // A zero-length range draws only the empty border, with no ticks.
        if (PlottedRange.Range == 0)
        {
            drawingContext.DrawRectangle(new SolidColorBrush(Colors.Transparent), rectangleBorder, rect);
            return;
        }

        // Ruler length in whole pixels along its axis; HelperFunctions spreads the ticks over it.
        uint availablePixelRange = InitPixelRange();
        List<Tuple<double, uint>> valuesAndPos = new();

        if (UseSmartTicks)
            valuesAndPos = HelperFunctions.TickMakerOffset(PlottedRange, availablePixelRange, 5, RulerOrientation);
        else
            valuesAndPos = HelperFunctions.TickMaker(PlottedRange, availablePixelRange, RulerOrientation);

        drawingContext.DrawRectangle(new SolidColorBrush(Colors.Transparent), rectangleBorder, rect);
        var fontsize = 10;
        var dpiScale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var v in valuesAndPos)
        {
            double horByTop;
            double verByTop;
            if (RulerOrientation is AxisOrientation.Top or AxisOrientation.Bottom or AxisOrientation.Center)
            {
                horByTop = v.Item2;
                // Horizontal rulers centre each label on the tick's x position and vertically
                // centre the 10-point text. Their ticks are 5-pixel marks down from the top edge.
                verByTop = ActualSize.Height / 2 - fontsize / 2.0;
                drawingContext.DrawLine(intervalLine, new Point(v.Item2, 0), new Point(v.Item2, 5));
            }
            else if (RulerOrientation == AxisOrientation.Left)
            {
                // Labels in the lower half are lifted 15 pixels to stay inside the ruler. With
                // height 300, a tick at 200 gets its label at 185.
                verByTop = v.Item2 < ActualSize.Height / 2 ? v.Item2 : v.Item2 - 15;
                horByTop = ActualSize.Width / 2;
                // Left rulers draw their ticks on the right edge.
                drawingContext.DrawLine(intervalLine, new Point(ActualSize.Width - 5, v.Item2), new Point(ActualSize.Width, v.Item2));
            }
            else if (RulerOrientation == AxisOrientation.Right)
            {
                verByTop = v.Item2 < ActualSize.Height / 2 ? v.Item2 : v.Item2 - 15;
                horByTop = ActualSize.Width / 2;
                // Right rulers draw their ticks on the left edge.
                drawingContext.DrawLine(intervalLine, new Point(0, v.Item2), new Point(5, v.Item2));
            }
            else
                throw new ArgumentException("RulerOrientation is undefined.");

            FormattedText formattedText;
            // The format is chosen over all ticks, so every label shares it. If any value exceeds
            // 0.01 in magnitude, G5 is used; otherwise labels use exponent form, so 0.0025 becomes
            // 2.5e-3.
            if (valuesAndPos.Any(x => Math.Abs(x.Item1) > 0.01))
                formattedText = new FormattedText(v.Item1.ToString("G5"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), fontsize, RulerTextColor, dpiScale);
            else
                formattedText = new FormattedText(v.Item1.ToString("#.0e0"), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface("Segoe UI"), fontsize, RulerTextColor, dpiScale);

            formattedText.SetFontWeight(FontWeights.Regular);
            formattedText.TextAlignment = TextAlignment.Center;
            drawingContext.DrawText(formattedText, new Point(horByTop, verByTop));
        }
    }

    private void SetTextColor()
    {
        // The three change handlers share the same guards: no redraw while orientation or range
        // still hold their registered defaults.
        if (RulerOrientation == AxisOrientation.Center) return;
        if (PlottedRange == nullInterval) return;
        InvalidateVisual();
    }

    private void OrientateRuler()
    {
        if (RulerOrientation == AxisOrientation.Center) return;
        if (PlottedRange == nullInterval) return;
        InvalidateVisual();
    }

    private void InitializeRange()
    {
        if (RulerOrientation == AxisOrientation.Center) return;
        if (PlottedRange == nullInterval) return;
        InvalidateVisual();
    }

    private uint InitPixelRange()
    {
        // The cast truncates, so a width of 399.7 gives 399 pixels.
        if (RulerOrientation is AxisOrientation.Top or AxisOrientation.Bottom or AxisOrientation.Center) return (uint)ActualSize.Width;
        if (RulerOrientation is AxisOrientation.Left or AxisOrientation.Right) return (uint)ActualSize.Height;
        throw new ArgumentException("RulerOrientation is undefined.");
    }

    /// <summary>
    /// Asks for 40 pixels across the axis and the offered length along it. Any orientation other
    /// than the four sides throws.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double width;
        double height;

        switch (RulerOrientation)
        {
            case AxisOrientation.Left:
            case AxisOrientation.Right:
                width = 40;
                height = availableSize.Height;
                break;
            case AxisOrientation.Top:
            case AxisOrientation.Bottom:
                width = availableSize.Width;
                height = 40;
                break;
            default:
                throw new InvalidOperationException("Undefined ruler orientation.");
        }

        //If we are the child of ScrollViewer, than assign a size
        //Size is ignored otherwise.
        if (height == Double.PositiveInfinity) height = 100;
        // An infinite offer falls back to 100 pixels here.
        if (width == Double.PositiveInfinity) width = 100;

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double width;
        double height;

        switch (RulerOrientation)
        {
            case AxisOrientation.Left:
            case AxisOrientation.Right:
                width = 40;
                height = finalSize.Height;
                break;
            case AxisOrientation.Top:
            case AxisOrientation.Bottom:
                width = finalSize.Width;
                height = 40;
                break;
            default:
                throw new InvalidOperationException("Undefined ruler orientation.");
        }

        //If we are the child of ScrollViewer, than assign a size
        //Size is ignored otherwise.
        if (height == Double.PositiveInfinity) height = 2000;
        // Arrange falls back to 2000 pixels, not the 100 used when measuring.
        if (width == Double.PositiveInfinity) width = 2000;

        return new Size(width, height);
    }
}
