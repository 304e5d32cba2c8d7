/*
 * Chooses the wash plate template for IWashPlate items and the plate template for IPlate items,
 * and otherwise falls back to the base selector, which returns null. IWashPlate is tested first,
 * so an item that implements both interfaces gets the wash plate template.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Base.Plates;

namespace Telvanex.Tools
{
    public class WashPlateTemplateSelector : DataTemplateSelector
    {
        public DataTemplate WashPlateTemplate { get; set; }
        public DataTemplate PlateTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if(item is IWashPlate)
            {
                return WashPlateTemplate;
            }

            if(item is IPlate)
            {
                return PlateTemplate;
            }

            return base.SelectTemplate(item, container);
        }
    }
}
