/*
 * Wraps the Microsoft.Win32 open-file dialog behind IOpenFileDialog. Callers set the title, start
 * folder, file name and filter, then call ShowDialog and read FileName from the same wrapped
 * instance.
 */
namespace Telvanex.StandardDialogs
{
    public class OpenFileDialog : ViewInterfaces.IOpenFileDialog
    {
        private readonly Microsoft.Win32.OpenFileDialog _openFileDialog;
        public string Title { get => _openFileDialog.Title; set => _openFileDialog.Title = value; }
        public string InitialDirectory { get => _openFileDialog.InitialDirectory; set => _openFileDialog.InitialDirectory = value; }
        public string FileName { get => _openFileDialog.FileName; set => _openFileDialog.FileName = value; }
        public string Filter { get => _openFileDialog.Filter; set => _openFileDialog.Filter = value; }

        public OpenFileDialog()
        {
            _openFileDialog = new();
        }

        /// <summary>
        /// Passes the wrapped dialog's nullable result through unchanged; true means the user
        /// confirmed a file.
        /// </summary>
        public bool? ShowDialog()
        {
            return _openFileDialog.ShowDialog();
        }
    }
}
