/*
 * Defines an attached bool property, ControlsExportSwitch, read and written through the static
 * Get/Set pair; it defaults to true and passes down the element tree.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Export
{
    public class ExportControlHelper
    {
        /// <summary>
        /// Inherits makes a value set on a container apply to each descendant that has no local
        /// value of its own.
        /// </summary>
        public static readonly DependencyProperty ControlsExportSwitchProperty =
            DependencyProperty.RegisterAttached("ControlsExportSwitch", typeof(bool), typeof(ExportControlHelper), new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.Inherits));
        public static bool GetControlsExportSwitch(DependencyObject obj)
        {
            return (bool)obj.GetValue(ControlsExportSwitchProperty);
        }
        public static void SetControlsExportSwitch(DependencyObject obj, bool value)
        {
            obj.SetValue(ControlsExportSwitchProperty, value);
        }
    }
}
