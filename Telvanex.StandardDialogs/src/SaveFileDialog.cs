/*
 * Wraps the Microsoft.Win32 save-file dialog behind ISaveFileDialog. Callers set the title, start
 * folder, suggested file name and filter, then call ShowDialog and read the chosen FileName back
 * from the same instance.
 */
namespace Telvanex.StandardDialogs
{
    public class SaveFileDialog : ViewInterfaces.ISaveFileDialog
    {
        private readonly Microsoft.Win32.SaveFileDialog _saveFileDialog;
        public string Title { get => _saveFileDialog.Title; set => _saveFileDialog.Title = value; }
        public string InitialDirectory { get => _saveFileDialog.InitialDirectory; set => _saveFileDialog.InitialDirectory = value; }
        public string FileName { get => _saveFileDialog.FileName; set => _saveFileDialog.FileName = value; }
        public string Filter { get => _saveFileDialog.Filter; set => _saveFileDialog.Filter = value; }

        public SaveFileDialog()
        {
            _saveFileDialog = new();
        }

        /// <summary>
        /// Returns the wrapped dialog's nullable result as is; true means the user confirmed a save
        /// path.
        /// </summary>
        public bool? ShowDialog()
        {
            return _saveFileDialog.ShowDialog();
        }
    }
}
