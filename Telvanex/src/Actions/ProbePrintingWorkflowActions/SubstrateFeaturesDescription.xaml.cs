using Telvanex.Base.Plates;
using Telvanex.Classes;
using System.Windows.Controls;
using System.Windows;
using Telvanex.Shared.Classes;


namespace Telvanex.Actions.ProbePrintingWorkflowActions
{
    /// <summary>
    /// User control of the substrate features action, used to load a file with substrate features.
    /// </summary>
    public partial class SubstrateFeaturesDescription : UserControl
    {
        // Main program 
        Telvanex.Settings.SettingsHandler settingsHandler;
        SubstrateFeatures substrateFeatures;
        Environment environment;
        /// <summary>
        /// Keeps the settings so the folder chosen here becomes the starting folder of the next
        /// dialog.
        /// </summary>
        public SubstrateFeaturesDescription(Environment env, SubstrateFeatures substrateF)
        {
            InitializeComponent();
            this.environment = env;
            this.settingsHandler = environment.Settings;
            this.substrateFeatures = substrateF;
        }

        /// <summary>
        /// Opens a file dialog to load a substrate features file
        /// </summary>
        /// <param name="sender">The source calling this method. </param>
        /// <param name="e">The route event argument with the event information</param>
        private void BtnLoad_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.DefaultExt = "";
            openFileDialog.Filter = "Substrate Features (*.csv)|*.csv|All files (*.*)|*.*";
            openFileDialog.Multiselect = false;
            openFileDialog.CheckFileExists = true;
            openFileDialog.InitialDirectory = this.settingsHandler.InstrumentSettings.LocationsInFileSystemSettings.PrinterLoadPrintFilesPath;

            // Cancelling the dialog leaves the data, FileName and the saved folder unchanged.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // save the chosen directory path
                this.settingsHandler.InstrumentSettings.LocationsInFileSystemSettings.PrinterLoadPrintFilesPath = System.IO.Path.GetDirectoryName(openFileDialog.FileName); // returns just directory name without fileName

                // Read in the data from the file
                substrateFeatures.OperateWithDataForSubstrateFeatures(System.IO.File.ReadAllLines(openFileDialog.FileName));
                // Reached only if reading and handing over the data succeeded. A read error keeps
                // the old FileName and skips ExecuteCmd, but the folder has already been saved.
                substrateFeatures.FileName = System.IO.Path.GetFileName(openFileDialog.FileName); // returns just fileName without directory path
                // Runs the action's command only after the data is on the worktable and the file
                // name is shown.
                substrateFeatures.ExecuteCmd.Execute(null);
            }
        }
    }
}
