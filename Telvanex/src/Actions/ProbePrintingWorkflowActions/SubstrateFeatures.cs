using System;
using System.Windows.Controls;
using System.ComponentModel;
using Telvanex.Devices;
using Telvanex.Shared.Classes;
using Telvanex.Base.Plates;
using Telvanex.Base;
using Telvanex.Shared.Units;
using Telvanex.Worktable;
using Telvanex.Classes;
using System.Linq;


namespace Telvanex.Actions.ProbePrintingWorkflowActions
{
    /// <summary>
    /// This action is optional. It lets the user load a file with substrate features,
    /// whose data is then shared with the worktable.
    /// </summary>
    public class SubstrateFeatures : InteractiveAction
    {
        /// <summary>
        /// Both fields stay null until PrepareUI runs, so OperateWithDataForSubstrateFeatures can
        /// only be used after it.
        /// </summary>
        Telvanex.Classes.FunctionsToShareBetweenComponents sharedFunctions = null;
        Telvanex.Worktable.Worktable worktable = null;

        /// <summary>
        /// Initializes an instance of <see cref="SubstrateFeatures"/> action.
        /// </summary>
        public SubstrateFeatures() : base("Substrate Features")
        {
            this.ShowOkButton = true;
            // The action is optional, so OK is labelled Skip to let the user continue without
            // loading a file.
            this.OkButtonString = "Skip";
        }

        #region Properties
        /// <summary>
        /// Holds the name of the loaded substrate features file
        /// </summary>
        public string FileName
        {
            get => fileName;
            set { fileName = value; this.NotifyPropertyChanged("FileName"); }
        }
        /// <summary>
        /// Shown until a file has been loaded.
        /// </summary>
        string fileName = "No Data";

        #endregion

        /// <summary>
        /// This method translates the objects, which were passed by reference to this action
        /// to properties so that the UI can be bound to the current instance of this action.
        /// Properties are notifying the UI about every change, if it must react on that (use for displaying):
        /// </summary>
        /// <param name="environment">It provides access to the objects for interface update.</param>
        protected override void PrepareUI(Environment environment)
        {
            base.PrepareUI(environment);

            this.sharedFunctions = environment.EnvironmentModel.FunctionsSharedBetweenComponents;
            this.worktable = environment.Worktable;

            this.Description = new SubstrateFeaturesDescription(environment, this);
        }

        #region Reading of file, line split, data update

        /// <summary>
        /// Operates with the data that contains visibility of probe tips over substrate features.
        /// </summary>
        /// <param name="readData">Array of strings with data read from the CSV file of substrate features.</param>
        public void OperateWithDataForSubstrateFeatures(string[] readData)
        {
            // The lines are passed on exactly as read. An empty file gives an empty array.
            this.sharedFunctions.ShareFileDataForSubstrateFeatures(readData, this.worktable);
        }
        #endregion
    }
}
