/*
 * View model that wraps acquisition columns as sweep plot contents and keeps a
 * ComputableParameters instance derived from the analysis parameters. When those parameters come
 * from a ProjectSummaryVM, each of its property changes rebuilds ComputableParameters through
 * CopyParameters, which carries over fitted values from the previous instance; Dispose removes
 * that subscription. Setting ComputableParameters refreshes CpList and the enabled state of
 * UseSpringConstCmd, which writes the fitted spring constant back to the project summary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using Telvanex.Shared;
using Telvanex.Shared.Units;
using Telvanex.Shared.Data;


namespace Telvanex.ProjectViewer
{

    public class SweepPresenterVM : DataPresenterVM, INotifyPropertyChanged
    {


        bool areResultsVisible;
        public IList<PlotContent> selectedContents;

        /// <summary> Analysis params for initialising results </summary>
        IAnalysisParameters? _analysisParameters;
        /// <summary> Cantilever properties for display variables </summary>
        ICantileverProperties? _cantileverProperties;

        /// <summary>
        /// Results from curve analysis; For initialising SweepPlotter.
        /// </summary>
        ComputableParameters? _computableParameters;
        /// <summary>
        /// Set only when the analysis parameters are a ProjectSummaryVM; null otherwise, so nothing
        /// is subscribed.
        /// </summary>
        private ProjectSummaryVM source;

        public event PropertyChangedEventHandler? PropertyChanged;

        public bool AreResultsVisible
        {
            get { return areResultsVisible; }
            set { areResultsVisible = value; Notify(); }
        }
        public IList<PlotContent> SelectedContents { get { return selectedContents; } set { selectedContents = value; Notify(); } }
        public IAnalysisParameters? AnalysisParameters { get { return _analysisParameters; } set { _analysisParameters = value; Notify(); } }
        public ICantileverProperties? CantileverProperties { get { return _cantileverProperties; } set { _cantileverProperties = value; Notify(); } }
        /// <summary>
        /// UpdateResults runs before the change notification, so CpList and the command state are
        /// current when listeners react.
        /// </summary>
        public ComputableParameters? ComputableParameters { get { return _computableParameters; } set { _computableParameters = value; UpdateResults(); Notify(); } }
        
        /// <summary>
        /// Builds a new list on each read, holding zero or one item.
        /// </summary>
        public List<ComputableParameters> CpList
        {
            get
            {
                if (ComputableParameters == null)
                    return new();
                return new() { ComputableParameters };
            }
        }

        public UseSpringConstCommand UseSpringConstCmd { get; }

        bool disposed = false;
        public SweepPresenterVM(IAnalysisParameters analysisparams, List<AcqCol> acqcols, ICantileverProperties cantileverprops, bool resultsvisible)
        {
           // The command must exist before CopyParameters runs: that call sets
           // ComputableParameters, whose UpdateResults touches UseSpringConstCmd.
           LoadContents(acqcols);
            // ProjectSummaryVM.Instance may be null; the command then does nothing when executed.
            UseSpringConstCmd = new UseSpringConstCommand(this, ProjectSummaryVM.Instance);

            /// copy settings

            // Analysis parameters for calculation; Cantilever properties for display variables
            AnalysisParameters = analysisparams;
            // Changes of the project summary rebuild the parameters (unsubscribed in Dispose).
            source = analysisparams as ProjectSummaryVM;
            if (source != null)
                source.PropertyChanged += SweepPresenterVM_PropertyChanged;
            // CantileverProperties is still unset here, so the null toggle in CopyParameters
            // restores null; the real value follows on the next line.
            CopyParameters();
            CantileverProperties = cantileverprops;

            AreResultsVisible = resultsvisible;
        }




        protected override void Dispose(bool disposing)
        {
            if (disposed)
                return;
            // Unsubscribing keeps the project summary's event from holding this view model alive.
            if (disposing && source != null)
            { 
                source.PropertyChanged -= SweepPresenterVM_PropertyChanged;
                source = null;
            }

            disposed = true;
            base.Dispose(disposing);
        }



        /// <summary>
        /// Any property change of the summary, whatever its name, triggers a full rebuild.
        /// </summary>
        private void SweepPresenterVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is ProjectSummaryVM)
                CopyParameters();
        }




        /// <summary> Initialises SelectedContents. </summary>
        private void LoadContents(List<AcqCol> acqcols)
        {
            var contlist = new List<PlotContent>();
            for (int i = 0; i < acqcols.Count; i++)
            {
                // Each content gets its column's index in the list.
                contlist.Add(new SweepPlotContent(acqcols[i], i));
            }
            SelectedContents = contlist;
        }


        private void UpdateResults()
        {
            // On null neither CpList nor the command state is refreshed.
            if (ComputableParameters == null)
                return;

            Notify(nameof(CpList));
            // Setting IsExecuteEnabled raises CanExecuteChanged, so bound controls query
            // CanExecute again.
            UseSpringConstCmd.IsExecuteEnabled = ComputableParameters.ProjSpringConst.HasValue;
        }



        /// <summary>
        /// Copies AnalysisParameters to ComputableParameters after recalculating/assigning needed values.
        /// </summary>
        private void CopyParameters()
        {
            // A fresh instance built from the analysis parameters. From the old instance, the
            // spring constant carries over only when it has a value, while resonance frequency,
            // quality factor and fit offset always carry over, even when unset. For example, a
            // fitted resonance survives a change in the summary.
            ComputableParameters cp = new(AnalysisParameters);
            if (ComputableParameters != null)
            {
                if (ComputableParameters.ProjSpringConst.HasValue)
                    cp.ProjSpringConst = ComputableParameters.ProjSpringConst;
                cp.ResonanceFrequency = ComputableParameters.ResonanceFrequency;
                cp.QualityFactor = ComputableParameters.QualityFactor;
                cp.FitOffset = ComputableParameters.FitOffset;
            }
            ComputableParameters = cp;
            // Passing through null makes bound targets see a real change and then the original
            // value again, so anything that reacts to a changed value re-reads it.
            var temp = CantileverProperties;
            CantileverProperties = null;
            CantileverProperties = temp;
        }




        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is given.
        /// </summary>
        public void Notify([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new(propertyName));
        }




        /// <summary> Command to use the fitted spring constant. </summary>
        public class UseSpringConstCommand : ICommand
        {
            readonly SweepPresenterVM swpVm;
            readonly ProjectSummaryVM? projectSummary;
            bool isExecuteEnabled = false;

            public UseSpringConstCommand(SweepPresenterVM swpvm, ProjectSummaryVM? projectSummary)
            {
                swpVm = swpvm;
                this.projectSummary = projectSummary;
            }

            /// <summary>
            /// Reads the spring constant of the current parameters directly and assumes
            /// ComputableParameters is not null.
            /// </summary>
            public bool CanExecute(object? parameter)
            {
                return swpVm.ComputableParameters!.ProjSpringConst.HasValue;
            }
            /// <summary>
            /// Trigger an update of whether or not the command can execute
            /// </summary>
            internal bool IsExecuteEnabled { get => isExecuteEnabled; set { isExecuteEnabled = value; CanExecuteChanged?.Invoke(this, EventArgs.Empty); } }
            public event EventHandler? CanExecuteChanged;

            public void Execute(object? parameter)
            {
                // Hands the SI value of the fitted spring constant to the project summary; without
                // a summary this does nothing.
                projectSummary?.SetSpringConstant(swpVm.ComputableParameters!.ProjSpringConst!.Value.ToSI(), null);
            }
        }
    }

}
