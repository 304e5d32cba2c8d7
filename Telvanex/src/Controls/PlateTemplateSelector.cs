using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Telvanex.Base.Plates;

namespace Telvanex.Controls
{
    /// <summary>
    /// A data template selector which hanldes the <see cref="IPlate"/> interfaces.
    /// Any non <see cref="IPlate"/> type is handled by the 'default' behavior
    /// </summary>
    public class PlateTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// DataTemplate for an <see cref="EmptyPlate"/>
        /// </summary>
        public DataTemplate? EmptyPlateTemplate { get; set; }
        /// <summary>
        /// DataTemplate for an <see cref="ProbePlate"/>
        /// </summary>
        public DataTemplate? ProbePlateTemplate { get; set; }
        /// <summary>
        /// DataTemplate for an <see cref="IWashWellCollection"/>
        /// </summary>
        public DataTemplate? WashPlateTemplate { get; set; }
        /// <summary>
        /// DataTemplate for any other <see cref="IPlate"/>
        /// </summary>
        public DataTemplate? UserPlateTemplate { get; set; }
        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            // Checks run from the most specific type to the generic IPlate case, and the first
            // match wins, so the IPlate branch must stay last. An unset template property yields
            // null.
            if (item is EmptyPlate)
            {
                return EmptyPlateTemplate;
            }
            else if (item is ProbePlate)
            {
                return ProbePlateTemplate;
            }
            else if (item is IWashWellCollection)
            {
                return WashPlateTemplate;
            }
            else if (item is IPlate)
            {
                return UserPlateTemplate;
            }
            // Items that are not plates, including null, fall back to the base selector.
            return base.SelectTemplate(item, container);
        }
    }
}
