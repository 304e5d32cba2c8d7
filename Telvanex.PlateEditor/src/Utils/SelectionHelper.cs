/*
 * Defines an attached IsSelected flag that defaults to false and inherits down the element tree.
 * Setting it on a container lets its descendants read the same value unless they set their own.
 */
using System.Windows;

namespace Telvanex.PlateEditor.Utils
{
    public class SelectionHelper
    {
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.RegisterAttached("IsSelected",
                                                typeof(bool),
                                                typeof(SelectionHelper),
                                                new FrameworkPropertyMetadata(false,
                                                                              FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>
        /// The static Get/Set pair named after the property lets XAML use
        /// SelectionHelper.IsSelected as an attached property.
        /// </summary>
        public static bool GetIsSelected(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsSelectedProperty);
        }

        public static void SetIsSelected(DependencyObject obj, bool value)
        {
            obj.SetValue(IsSelectedProperty, value);
        }
    }
}
