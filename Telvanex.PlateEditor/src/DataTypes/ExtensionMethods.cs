/*
 * Extension helpers for plate shapes: one returns the size in millimetres as a WPF Size, the other
 * returns the ShapeType for the shape's concrete class.
 */
using System;
using System.Windows;
using Telvanex.Base.Plates;

namespace Telvanex.PlateEditor.DataTypes;
internal static class ExtensionMethods
{
    public static Size GetSizeMM(this Shape shape)
    {
        return new(shape.Size.X.ToMillimeter(), shape.Size.Y.ToMillimeter());
    }

    public static ShapeType GetShapeType(this Shape shape)
    {
        // Shapes other than Ellipse or Rectangle throw.
        return shape switch
        {
            Ellipse => ShapeType.Circle,
            Rectangle => ShapeType.Rectangle,
            _ => throw new ArgumentException(nameof(shape)),
        };
    }
}
