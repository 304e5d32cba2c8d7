// A stand-in for the Windows API Code Pack's CommonOpenFileDialog (not served by any registry).
// Only folder picking (IsFolderPicker = true), which is all the program uses; it hands on to
// WPF's Microsoft.Win32.OpenFolderDialog.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        Ok = 1,
        Cancel = 2
    }

    public class CommonOpenFileDialog
    {
        public string Title { get; set; } = string.Empty;
        public string InitialDirectory { get; set; } = string.Empty;
        public bool IsFolderPicker { get; set; }

        /// <summary>The chosen folder once ShowDialog has returned Ok.</summary>
        public string FileName { get; private set; } = string.Empty;

        public CommonFileDialogResult ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Title, InitialDirectory = InitialDirectory };
            if (dialog.ShowDialog() != true)
                return CommonFileDialogResult.Cancel;
            FileName = dialog.FolderName;
            return CommonFileDialogResult.Ok;
        }
    }
}
