/*
 * View model for a modal overlay where the user picks where a plate file is saved: either a
 * suggested path built from a directory, a cleaned file name and the configured extension, or a
 * custom path. The view drives it through the OK, Cancel and Browse commands. A chosen path, or
 * null on cancel, reaches the host through CloseRequested. OK is enabled by CanComplete, so the
 * CustomPath and IsCustomPath setters re-raise its CanExecuteChanged.
 */
using Telvanex.Base.Commands;
using Telvanex.Base.Controls;
using Telvanex.PlateEditor.Properties;
using Telvanex.PlateEditor.Utils;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace Telvanex.PlateEditor.Controls
{
    public class SaveLocationChooserVM : IModalOverlayContentManager, INotifyPropertyChanged
    {
        /// <summary>
        /// One regex character class of every invalid file-name and path character, escaped so that
        /// characters such as ']' or '\' stay literal.
        /// </summary>
        private static readonly Regex invalidPathChars = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars()) +
            new string(Path.GetInvalidPathChars())) + "]", RegexOptions.Compiled);

        private readonly string suggestedDir;
        private readonly string fileName;

        private string customPath = string.Empty;
        private bool isCustomPath;
        private string suggestedPath;

        public SaveLocationChooserVM(string suggestedDir, string fileName)
        {
            // Dots are trimmed from both ends, then each invalid character is removed, so
            // "..a:b.." becomes "ab"; the result may be empty, and a null fileName throws here.
            this.fileName = invalidPathChars.Replace(fileName.Trim('.'), "");
            this.suggestedDir = suggestedDir;
            // For example, directory "C:\Plates", name "ab" and extension "plt" give
            // "C:\Plates\ab.plt".
            SuggestedPath = Path.Combine(suggestedDir, this.fileName + "." + Settings.Default.PlateFileExtension);

            OkCmd = new ConditionalDelegateCmd(Complete, CanComplete);
            CancelCmd = new DelegateCmdNoParam(Cancel);
            BrowseCmd = new DelegateCmdNoParam(Browse);
        }

        public event EventHandler<CloseRequestArgs> CloseRequested;

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand OkCmd { get; }

        public ICommand CancelCmd { get; }

        public ICommand BrowseCmd { get; }

        public string CustomPath
        {
            get => customPath;
            set
            {
                if (Equals(customPath, value))
                {
                    return;
                }
                customPath = value;
                NotifyPropertyChanged();
                // OK depends on IsCustomPath and CustomPath (CanComplete).
                ((DelegateCmdBase)OkCmd).RaiseCanExecuteChanged(this);
            }
        }

        public bool IsCustomPath
        {
            get => isCustomPath;
            set
            {
                if (Equals(isCustomPath, value))
                {
                    return;
                }
                isCustomPath = value;
                NotifyPropertyChanged();
                // OK depends on IsCustomPath and CustomPath (CanComplete).
                ((DelegateCmdBase)OkCmd).RaiseCanExecuteChanged(this);
            }
        }

        public string SuggestedPath
        {
            get => suggestedPath;
            set
            {
                if (Equals(suggestedPath, value))
                {
                    return;
                }
                suggestedPath = value;
                NotifyPropertyChanged();
            }
        }

        private void Cancel()
        {
            RequestClose(null);
        }

        private bool CanComplete()
        {
            // True in suggested-path mode; in custom mode only once CustomPath has text.
            return !IsCustomPath || !string.IsNullOrEmpty(CustomPath);
        }

        private void Complete()
        {
            if (IsCustomPath)
            {
                RequestClose(CustomPath);
            }
            else
            {
                // Makes sure the suggested directory exists before its files are checked or a
                // dialog is opened in it; an existing directory is left as is.
                Directory.CreateDirectory(suggestedDir);
                // The suggested path is used directly only when no file exists there and the
                // cleaned name is non-empty; otherwise the user picks a path in a save dialog.
                string chosenPath = File.Exists(SuggestedPath) || string.IsNullOrEmpty(fileName) ? FileUtils.FileSaveDialog(fileName, suggestedDir)
                    : SuggestedPath;
                // A null dialog result leaves the overlay open.
                if (chosenPath != null)
                {
                    RequestClose(chosenPath);
                }
            }
        }

        private void Browse()
        {
            // Browse starts in the last plate directory, not the suggested one; the assignment
            // goes through the setter, which refreshes OK.
            CustomPath = FileUtils.FileSaveDialog(fileName, Settings.Default.LastPlateDir);
        }

        private void RequestClose(string path)
        {
            CloseRequested?.Invoke(this, new CloseRequestArgs(path));
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
