/*
 * Describes an element's area in two forms: ranges around a fixed centre and ranges from zero to
 * the size. The centre is set once at construction. Any size change goes through UpdateSizeXY,
 * which recomputes all four ranges together, raises a notification for each and then one for
 * Size2D. Size2D is read back from the maxima of the zero-based ranges.
 */
using System.ComponentModel;
using Telvanex.Shared.Units;

namespace Telvanex.PlateEditor.DataTypes;

/// <summary>
/// The area an element offers its patterns: RangeX/RangeY are its extent around the centre,
/// SizeRangeX/SizeRangeY run from zero to its size.
/// </summary>
public class BoundingRect : INotifyPropertyChanged
{
    /// <summary>
    /// The centre cannot change after construction, so a new size always stays centred on the same
    /// point.
    /// </summary>
    private readonly Length centerX;
    private readonly Length centerY;
    private Range<Length> rangeX;
    private Range<Length> rangeY;
    private Range<Length> sizeRangeX;
    private Range<Length> sizeRangeY;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Centred on zero, as a shape is for the points inside it.
    /// </summary>
    public BoundingRect(Size2D size) : this(Length.Zero, Length.Zero, size.X, size.Y)
    {
    }

    public BoundingRect(Length centerX, Length centerY, Length sizeX, Length sizeY)
    {
        this.centerX = centerX;
        this.centerY = centerY;
        // No handler can be attached yet, so the notifications raised here reach nobody.
        UpdateSizeXY(sizeX, sizeY);
    }

    public Range<Length> RangeX
    {
        get => rangeX;
        private set { rangeX = value; NotifyPropertyChanged(nameof(RangeX)); }
    }

    public Range<Length> RangeY
    {
        get => rangeY;
        private set { rangeY = value; NotifyPropertyChanged(nameof(RangeY)); }
    }

    public Range<Length> SizeRangeX
    {
        get => sizeRangeX;
        private set { sizeRangeX = value; NotifyPropertyChanged(nameof(SizeRangeX)); }
    }

    public Range<Length> SizeRangeY
    {
        get => sizeRangeY;
        private set { sizeRangeY = value; NotifyPropertyChanged(nameof(SizeRangeY)); }
    }

    public Size2D Size2D
    {
        get => new(SizeRangeX.Max, SizeRangeY.Max);
        set => UpdateSizeXY(value.X, value.Y);
    }

    protected void UpdateSizeXY(Length x, Length y)
    {
        // For example a centre of 50 mm and a size of 100 mm gives a range from 0 to 100 mm.
        RangeX = new(centerX - x / 2d, centerX + x / 2d);
        RangeY = new(centerY - y / 2d, centerY + y / 2d);
        SizeRangeX = new(Length.Zero, x);
        SizeRangeY = new(Length.Zero, y);
        // Raised after the four ranges are set, so a listener reading Size2D gets the new size.
        NotifyPropertyChanged(nameof(Size2D));
    }

    protected void NotifyPropertyChanged(string name)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
