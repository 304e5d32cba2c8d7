using System.IO;
using System.Windows.Forms;
using Telvanex.Settings;

namespace Telvanex.Tools
{
    /// <summary>
    /// Lets the user pick a JSON parameter file, starting in the last folder used for loading parameters.
    /// </summary>
    public class SaveAndLoadJson
    {
        private readonly LocationsInFileSystem locations;

        public SaveAndLoadJson(LocationsInFileSystem locations)
        {
            this.locations = locations;
        }

        /// <summary>
        /// On OK <paramref name="json"/> holds the file's text and its folder is remembered; otherwise it is unchanged.
        /// </summary>
        public DialogResult LoadJsonFromFile(ref string json)
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                InitialDirectory = locations.PrinterLoadParametersPath
            };
            var result = dialog.ShowDialog();
            if (result == DialogResult.OK)
            {
                json = File.ReadAllText(dialog.FileName);
                locations.PrinterLoadParametersPath = Path.GetDirectoryName(dialog.FileName);
            }
            return result;
        }
    }
}
