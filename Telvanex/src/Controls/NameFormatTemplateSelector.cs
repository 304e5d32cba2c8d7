/*
 * Picks an icon data template for each PlatePointNameFormat value from four templates set as
 * properties, and passes any other item to the base selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Controls
{
    public class NameFormatTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ExcelIconTemplate { get; set; }
        public DataTemplate CoordinatesIconTemplate { get; set; }
        public DataTemplate RowFirstIconTemplate { get; set; }
        public DataTemplate ColumnFirstIconTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // An enum value outside the four cases falls through to the base call, while a listed
            // value whose template property is unset returns null.
            if (item is PlatePointNameFormat)
            {
                switch ((PlatePointNameFormat)item)
                {
                    case PlatePointNameFormat.Excel:
                        return ExcelIconTemplate;
                    case PlatePointNameFormat.Coordinates:
                        return CoordinatesIconTemplate;
                    case PlatePointNameFormat.RowFirstNumbered:
                        return RowFirstIconTemplate;
                    case PlatePointNameFormat.ColumnFirstNumbered:
                        return ColumnFirstIconTemplate;
                }
            }
            return base.SelectTemplate(item, container);
        }
    }
}
