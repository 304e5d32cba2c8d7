/*
 * Wraps the Windows API Code Pack common open dialog, switched to folder picking, behind
 * ISelectFolderDialog. Callers set the title and start folder, call ShowDialog, then read the
 * chosen folder path from FileName.
 */
using System.Runtime.Versioning;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Telvanex.StandardDialogs
{
    [SupportedOSPlatform("windows")]
    public class SelectFolderDialog : ViewInterfaces.ISelectFolderDialog
    {
        private readonly CommonOpenFileDialog _Dialog;
        public string Title { get => _Dialog.Title; set => _Dialog.Title = value; }
        public string InitialDirectory { get => _Dialog.InitialDirectory; set => _Dialog.InitialDirectory = value; }

        public string FileName => _Dialog.FileName;

        public SelectFolderDialog()
        {
            // IsFolderPicker is set at construction, so FileName yields a folder path instead of a
            // file.
            _Dialog = new() { IsFolderPicker = true };
        }

        public bool ShowDialog()
        {
            // Reduces the result to a plain bool: only Ok gives true, and any other result gives
            // false.
            return _Dialog.ShowDialog() == CommonFileDialogResult.Ok;
        }
    }
}
