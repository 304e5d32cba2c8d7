/*
 * Adds a Z axis to the base rectangle bounds. The Z range stays centred on a fixed centre, and the
 * Z size range runs from zero to the size. Each setter raises a change notification only when the
 * new value differs.
 */
using Telvanex.Shared.Units;

namespace Telvanex.PlateEditor.DataTypes;
public class BoundingBox : BoundingRect
{
    private Range<Length> rangeZ;
    private Range<Length> sizeRangeZ;

    private readonly Length centerZ;

    public BoundingBox(Length centerX, Length centerY, Length centerZ, Length sizeX, Length sizeY, Length sizeZ) : base(centerX, centerY, sizeX, sizeY)
    {
        this.centerZ = centerZ;
        UpdateSizeZ(sizeZ);
    }

    public Range<Length> RangeZ
    {
        get => rangeZ;
        set
        {
            if (Equals(rangeZ, value))
            {
                return;
            }

            rangeZ = value;
            NotifyPropertyChanged(nameof(RangeZ));
        }
    }

    public Range<Length> SizeRangeZ
    {
        get => sizeRangeZ;
        set
        {
            if (Equals(sizeRangeZ, value))
            {
                return;
            }

            sizeRangeZ = value;
            NotifyPropertyChanged(nameof(SizeRangeZ));
        }
    }

    public Size3D Size3D
    {
        get => new(SizeRangeX.Max, SizeRangeY.Max, SizeRangeZ.Max);

        set
        {
            UpdateSizeXY(value.X, value.Y);
            UpdateSizeZ(value.Z);
        }
    }

    private void UpdateSizeZ(Length sizeZ)
    {
        // With centerZ 10 mm and sizeZ 4 mm, RangeZ becomes 8..12 mm and SizeRangeZ 0..4 mm.
        // Because centerZ is readonly, resizing never moves the box along Z.
        RangeZ = new(centerZ - sizeZ / 2d, centerZ + sizeZ / 2d); 
        SizeRangeZ = new(Length.Zero, sizeZ);
    }
}
