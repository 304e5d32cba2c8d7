using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Telvanex.Shared.Units;

namespace Telvanex.PlateEditor.Utils.ValueConverters
{
    /// <summary>
    /// Shows a Length in millimetres, as text or as a number, and reads it back from text.
    /// Text that is no number leaves the source unchanged.
    /// </summary>
    public class LengthToMillimeterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            double mm = value is Length length ? length.ToMillimeter() : 0;
            return targetType == typeof(string) ? mm.ToString(culture) : mm;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return double.TryParse(value as string, NumberStyles.Float, culture, out double mm)
                ? Length.FromMillimeter(mm)
                : DependencyProperty.UnsetValue;
        }
    }
}
