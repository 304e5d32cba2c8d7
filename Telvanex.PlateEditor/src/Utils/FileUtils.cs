/*
 * Shows the platform's save and open file dialogs, preset with the plate file extension and filter
 * from settings. Each returns the chosen path, or null when the dialog is cancelled.
 */
using Microsoft.Win32;

using Telvanex.PlateEditor.Properties;

namespace Telvanex.PlateEditor.Utils {
    internal static class FileUtils {
        internal static string FileSaveDialog(string name, string initialDir = null) {
            var dialog = new SaveFileDialog {
                DefaultExt = Settings.Default.PlateFileExtension,
                InitialDirectory = initialDir ?? string.Empty,
                FileName = name,
                Filter = Settings.Default.PlateFileExtensionFilter
            };
            var result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool; both null and false count as cancelled.
            if (result ?? false) {
                return dialog.FileName;
            }
            return null;
        }

        internal static string FileOpenDialog(string initialDir = null) {
            // CheckFileExists makes the dialog refuse names of files that do not exist.
            var dialog = new OpenFileDialog {
                CheckFileExists = true,
                InitialDirectory = initialDir,
                Filter = Settings.Default.PlateFileExtensionFilter
            };
            var result = dialog.ShowDialog();
            if (result ?? false) {
                return dialog.FileName;
            }
            return null;
        }
    }
}
