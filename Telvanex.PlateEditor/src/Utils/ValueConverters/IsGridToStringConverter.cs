/*
 * A one-way multi-binding converter that builds a display label from two integer counts, a shape
 * and an optional label.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Utils.ValueConverters
{
    public class IsGridToStringConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length != 4)
            {
                throw new ArgumentException("Number of values must be 4", nameof(values));
            }

            // The first two values must be boxed ints, or these casts throw.
            var x = (int)values[0];
            var y = (int)values[1];
            var shapeName = GetShapeName(values[2]);
            // A null, empty or non-string label adds no prefix.
            var shapeLabel = string.IsNullOrEmpty(values[3] as string) ? "" : $"{values[3]}: ";

            // With 3, 2, a circle template and label "A", the result is "A: Grid of 3x2 circles".
            // With 1, 1, no shape and no label, it is just "Point".
            if (x * y > 1)
            {
                return $"{shapeLabel}Grid of {x}x{y} {shapeName.ToLower()}s";
            }
            return shapeLabel + shapeName;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private string GetShapeName(object value)
        {
            // Anything that is not a ShapeTemplate, including null, is named Point.
            if (value is ShapeTemplate shape)
            {
                return shape.ShapeType.ToString();
            }
            return "Point";
        }
    }
}
