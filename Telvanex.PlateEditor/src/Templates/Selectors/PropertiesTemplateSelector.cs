/*
 * Two WPF template selectors pick the properties editor for a selected item. The first chooses by
 * the item's type (plate, layer or pattern), the second by a shape template's ShapeType. The
 * templates are assigned through settable properties, and any unmatched item falls back to the
 * base selector.
 */
using System.Windows;
using System.Windows.Controls;

using Telvanex.PlateEditor.DataTypes;

namespace Telvanex.PlateEditor.Templates.Selectors;

public class PropertiesTemplateSelector : DataTemplateSelector
{
    public DataTemplate PlateTemplate { get; set; }
    public DataTemplate LayerTemplate { get; set; }
    public DataTemplate ShapeGridTemplate { get; set; }


    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // The checks run in order, so an object matching several types gets the first template
        // that matches.
        if (item is UserPlate)
        {
            return PlateTemplate;
        }
        if (item is ZLayer)
        {
            return LayerTemplate;
        }
        if (item is Pattern)
        {
            return ShapeGridTemplate;
        }

        return base.SelectTemplate(item, container);
    }
}

public class ShapePropertiesTemplateSelector : DataTemplateSelector
{
    public DataTemplate EllipseTemplate { get; set; }
    public DataTemplate RectangleTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Non-ShapeTemplate items, and shape types other than Circle or Rectangle, reach the base
        // call below.
        if (item is ShapeTemplate shape)
        {
            switch (shape.ShapeType)
            {
                case ShapeType.Circle: return EllipseTemplate;
                case ShapeType.Rectangle: return RectangleTemplate;
            }
        }

        return base.SelectTemplate(item, container);
    }
}
