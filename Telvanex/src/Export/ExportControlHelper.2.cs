/*
 * Declares an attached bool property, ControlsExportSwitch, with static accessors that read and
 * write it on any DependencyObject.
 */
using System.Windows;

namespace Telvanex.Export {
    public class ExportControlHelper {
        /// <summary>
        /// Defaults to true and is inherited, so a value set on a container applies to its
        /// descendants unless they set their own.
        /// </summary>
        public static readonly DependencyProperty ControlsExportSwitchProperty
            = DependencyProperty.RegisterAttached(
                name:            "ControlsExportSwitch",
                propertyType:    typeof(bool),
                ownerType:       typeof(ExportControlHelper),
                defaultMetadata: new FrameworkPropertyMetadata(
                    defaultValue: true,
                    flags:        FrameworkPropertyMetadataOptions.Inherits));
        

        public static bool GetControlsExportSwitch(DependencyObject obj) {
            return (bool)obj.GetValue(ControlsExportSwitchProperty);
        }
        public static void SetControlsExportSwitch(
            DependencyObject obj,
            bool             value
        ) {
            obj.SetValue(ControlsExportSwitchProperty, value);
        }
    }
}
