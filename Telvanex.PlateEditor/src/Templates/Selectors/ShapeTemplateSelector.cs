/*
 * Chooses how a pattern is drawn: with ShapeTemplate when it has a shape, with PointTemplate when
 * it is a point pattern, and otherwise by the base selector.
 */
using System.Windows;
using System.Windows.Controls;

using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Templates.Selectors;

public class ShapeTemplateSelector : DataTemplateSelector
{
    public DataTemplate ShapeTemplate { get; set; }
    public DataTemplate PointTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        if (item is Pattern shapeGrid)
        {
            // A set Shape wins even when IsPointPattern is also true.
            if (shapeGrid.Shape != null)
            {
                return ShapeTemplate;
            }
            else if (shapeGrid.IsPointPattern)
            {
                return PointTemplate;
            }
        }

        return base.SelectTemplate(item, container);
    }
}
