/*
 * View model for a modal dialog that exports stored results to files in a chosen folder. The
 * constructor wraps the given results in a LooseResultContainer, which groups them by export
 * handler on a worker task. It then adds the grouped container to PointResults on the UI thread. A
 * CollectionChanged handler reacts to that add: it collects each distinct export handler, fills a
 * ResultSummary when more than one result was passed, and enables ExportCmd. Export runs on a
 * thread-pool task. It writes every pending result of each active container, naming each file with
 * the selected naming function, and tracks status and progress per container. A failure is stored
 * in Error, while success raises CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Telvanex.Base.Commands;
using Telvanex.Base.Controls;
using Telvanex.Data;
using Telvanex.Data.Entities;
using Telvanex.DataManager;
using Telvanex.Devices;
using Telvanex.Shared;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace Telvanex.Controls.Dialogs
{
    public class ResultExportDialogVM : IModalContentManager, INotifyPropertyChanged, IErrorProvider
    {
        /// <summary>
        /// Extension appended only by FileNameExample; it is not passed to the export handlers.
        /// </summary>
        private const string exampleFileExt = "png";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Sample result with Id 12345 used only to build FileNameExample, so the "Id" option
        /// previews as "12345.png".
        /// </summary>
        private static readonly DBResultWrapper exampleResult = new DBResultWrapper {
            InnerResult = new DBResult( 12345, null, null )
        };
        /// <summary>
        /// Sample handler whose UserTypeName fills the type part of the "ResultType.Id" preview.
        /// </summary>
        private static readonly ExportInfo exampleExportInfo = new Export.PictureExportInfo();

        private string baseExportDir = string.Empty;
        private bool isModalDialogFalseEnabled = true;
        private Exception error;
        /// <summary>
        /// Backing field for SelectedFileNamePartsOption; BuildFileName applies the selected naming
        /// function to a result and its handler, the same call ExportResults makes inline.
        /// </summary>
        private DisplayObject<Func<DBResultWrapper, ExportInfo, string>> selectedFileNamePartsOption;string BuildFileName( DBResultWrapper result, ExportInfo handler )
        {
            
            return SelectedFileNamePartsOption.Value( result , handler );
            
        }

        /// <summary>
        /// Progress state written from the export task; exportedPercentage is exportedCount divided
        /// by totalExportCount times 100.
        /// </summary>
        private double exportedPercentage;
        private int exportedCount;
        private int totalExportCount;

        /// <summary>
        /// Order matters: the collections and ExportCmd must exist before loading starts, because
        /// the load callbacks add to ExportHandlers and enable ExportCmd. FileNameExample needs the
        /// option set by InitFileNamingOptions; the earlier BaseExportDir notification has no
        /// subscribers yet during construction.
        /// </summary>
        public ResultExportDialogVM( string baseExportDir, DataManager.DataManager dataManager, IEnumerable<IResult> results )
        {
            BaseExportDir = baseExportDir;
            ResultContainers = new ObservableCollection<IGroupResultContainer>();
            ExportHandlers = new ObservableCollection<ExportInfo>();
            BrowseCmd = new DelegateCmdNoParam( BrowseFolder );
            // ExportCmd is enabled explicitly, by the load callbacks and again at the end of
            // Export.
            ExportCmd = new ManualDelegateCommand( BeginExport,Application.Current.Dispatcher );

            // Registers a GroupExportInfo with ExportManager only if none is registered, so
            // opening the dialog again adds no second one.
            InitGroupExportHandler();

            // Returns before loading finishes; the results arrive later through
            // PointResults.CollectionChanged.
            PopulateResultContainersAsync( results, dataManager );
            InitFileNamingOptions();
        }

        /// <summary>
        /// Raised only with true, after an export that threw nothing.
        /// </summary>
        public event Action<bool> CloseRequested;

        private void InitGroupExportHandler()
        {
            var groupHandler = ExportManager.ExportFormats.OfType<GroupExportInfo>().FirstOrDefault();
            if ( groupHandler == null ) {
                ExportManager.RegisterExportInfo( new GroupExportInfo() );
            }
        }

        private void InitFileNamingOptions()
        {
            FileNamePartsOptions = new List<DisplayObject<Func<DBResultWrapper, ExportInfo, string>>>() {
                new DisplayObject<Func<DBResultWrapper, ExportInfo, string>>( "ResultType.Id",
                    ( DBResultWrapper result , ExportInfo handler ) => { return $"{handler.UserTypeName}.{result.InnerResult.Id}"; } ),
                new DisplayObject<Func<DBResultWrapper, ExportInfo, string>>( "Id",
                    ( DBResultWrapper result , ExportInfo _ ) => { return result.InnerResult.Id.ToString();  } )
            };
            SelectedFileNamePartsOption = FileNamePartsOptions[ 0 ];
        }

        /// <summary>
        /// More than one result takes the group path with a ResultSummary, and zero or one result
        /// takes the single path. A null sequence adds no container, so no load ever enables
        /// ExportCmd.
        /// </summary>
        private void PopulateResultContainersAsync( IEnumerable<IResult> results, DataManager.DataManager dataManager )
        {
            if ( results != null && results.Count() > 1 ) {
                ResultInfo = new ResultSummary( "Summary" );
            }

            if ( results != null )
            {

                // The handler is attached before BeginLoadGroupResults, so the add made from the
                // worker task cannot be missed.
                var loadingGroup = new LooseResultContainer( results );
                if ( results.Count() > 1 ) {
                    loadingGroup.PointResults.CollectionChanged += OnGroupContainerResultsLoaded;
                }
                else {
                    loadingGroup.PointResults.CollectionChanged += OnSingleResultLoaded;
                }
                ResultContainers.Add( loadingGroup );

                loadingGroup.BeginLoadGroupResults( dataManager );
            }
        }

        private void OnSingleResultLoaded( object sender, NotifyCollectionChangedEventArgs args )
        {
            // The Reset raised by PointResults.Clear() in BeginLoadGroupResults has
            // NewStartingIndex -1 and is ignored; only adds go on.
            if ( args.NewStartingIndex < 0 ) {
                return;
            }

            // LooseResultContainer adds exactly one ResultCollectionContainer, so Single holds.
            var container = args.NewItems.Cast<ResultCollectionContainer>().Single();
            AddExportHandlers( container );

            ExportCmd.Enable();

            // Detaches after the first add so a later load does not add the handlers again; the
            // single path put exactly one group into ResultContainers.
            ResultContainers.Single().PointResults.CollectionChanged -= OnSingleResultLoaded;
        }

        private void OnGroupContainerResultsLoaded( object sender, NotifyCollectionChangedEventArgs args )
        {
            if ( args.NewStartingIndex < 0 ) {
                return;
            }

            foreach ( var resultCollection in args.NewItems.Cast<ResultCollectionContainer>() )
            {
                foreach ( var container in resultCollection.Results )
                {
                    // ResultInfo is set here because this handler is attached only when Count() >
                    // 1, the same test that created it.
                    ResultInfo.Add( container );
                }

                AddExportHandlers( resultCollection );
            }

            // A LooseResultContainer reports loaded once it holds one entry, so the first add
            // enables export and detaches this handler.
            if ( ResultContainers.All( group => group.AllResultsLoaded ) ) {
                ExportCmd.Enable();

                foreach ( var resultContainer in ResultContainers ) {
                    resultContainer.PointResults.CollectionChanged -= OnGroupContainerResultsLoaded;
                }
            }
        }

        /// <summary>
        /// Containers handled by GroupExportInfo contribute the handlers of their children instead
        /// of their own.
        /// </summary>
        private void AddExportHandlers( ResultCollectionContainer results )
        {
            foreach ( var container in results.Results )
            {
                var exportHandler = container.ExportHandler;
                if ( exportHandler is GroupExportInfo ) {
                    AddSubExportHandlers( container );
                }
                else {
                    AddExportHandler( exportHandler );
                }
            }
        }

        private void AddSubExportHandlers( ResultContainer container )
        {
            foreach ( var result in container.Results )
            {
                // LoadChilds is called before Childs is read.
                result.LoadChilds();
                foreach ( var childResult in result.Childs )
                {
                    // Each child is mapped to its handler through ExportManager; repeated handlers
                    // are dropped in AddExportHandler.
                    var subExportHandler = ExportManager.GetSupportingExportInfo( childResult );
                    AddExportHandler( subExportHandler );
                }
            }
        }

        private void AddExportHandler( ExportInfo handler )
        {
            // ExportHandlers keeps each handler once, using Contains, and the add is marshalled to
            // the UI dispatcher that owns the bound collection.
            if ( !ExportHandlers.Contains( handler ) ) {
                Application.Current.Dispatcher.Invoke( () => {
                    ExportHandlers.Add( handler );
                } );
            }
        }

        private void BeginExport( object o )
        {
            // Export runs on a thread-pool thread, so the progress and Error properties are set
            // off the UI thread.
            Task.Run( Export );
        }

        private void Export()
        {
            // Disables the Cancel button while files are written.
            IsModalDialogFalseEnabled = false;
            bool success = false;

            try {
                // CreateDirectory does nothing if the folder exists; an invalid path throws and
                // ends up in Error.
                Directory.CreateDirectory( BaseExportDir );
                ExportResults();
                success = true;
            }
            catch ( Exception e ) {
                // A failure leaves success false, so the dialog stays open and shows ErrorMessage.
                Error = e;
            }

            // Runs whether or not the export succeeded. Container statuses are kept, so a second
            // attempt skips containers already Exported.
            TotalExportCount = 0;
            ExportCmd.Enable();
            IsModalDialogFalseEnabled = true;

            
            if(success)  CloseRequested?.Invoke( success );
        }

        private void ExportResults()
        {
            ExportedPercentage = 0;
            // Counts the results of active containers not yet Exported, including Failed ones. For
            // example, active containers of 3 and 2 pending results plus one already exported give
            // 5.
            TotalExportCount = ResultContainers.Sum( g => g.PointResults.Sum(
                p => p.Results.Where( rc => rc.ExportStatus != ExportStatus.Exported && rc.ExportHandler.IsExportActive ).Sum( rc => rc.Results.Count() ) ) );
            ExportedCount = 0;

            foreach ( var group in ResultContainers )
            {
                // Group metadata is written before the point results; LooseResultContainer writes
                // none.
                group.ExportMetaData( baseExportDir );

                foreach ( var pointResult in group.PointResults )
                {
                    // exportDir stays null until a container actually needs exporting, so the
                    // folder is created only then; it is always baseExportDir.
                    string exportDir = null;

                    foreach ( var container in pointResult.Results.Where( rc => rc.ExportHandler.IsExportActive ) )
                    {
                        try {
                            // Containers finished on an earlier run are skipped, so a retry
                            // resumes with the rest.
                            if ( container.ExportStatus == ExportStatus.Exported ) {
                                continue;
                            }

                            container.ExportStatus = ExportStatus.Exporting;

                            if ( exportDir == null ) {
                                exportDir = baseExportDir;
                                Directory.CreateDirectory( exportDir );
                            }

                            foreach ( var result in container.Results )
                            {
                                // With "ResultType.Id", a handler whose UserTypeName is "Image"
                                // and a result with Id 7 give "Image.7".
                                var fileName = SelectedFileNamePartsOption.Value( result , container.ExportHandler );
                                container.ExportHandler.Export( result, exportDir, fileName );
                                ExportedCount++;

                                // The double cast avoids integer division; 2 of 5 gives 40.
                                ExportedPercentage = (double)ExportedCount / TotalExportCount * 100;
                            }

                            container.ExportStatus = ExportStatus.Exported;
                        }
                        catch {
                            // Marks only this container Failed, then rethrows to stop the whole
                            // export so Export records the exception; earlier containers keep
                            // Exported.
                            container.ExportStatus = ExportStatus.Failed;
                            throw;
                        }
                    }
                }
            }
        }

        public ICommand BrowseCmd { get; }

        public ManualDelegateCommand ExportCmd { get; }

        public string BaseExportDir
        {
            get => baseExportDir;
            set
            {
                if ( Equals( baseExportDir, value ) ) {
                    return;
                }
                baseExportDir = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged( nameof(FileNameExample) );
            }
        }

        public ObservableCollection<IGroupResultContainer> ResultContainers { get; }

        public ResultSummary ResultInfo
        {
            get;
            private set;
        }

        public ObservableCollection<ExportInfo> ExportHandlers { get; }

        /// <summary>
        /// Filled once by InitFileNamingOptions; its first entry is the default selection.
        /// </summary>
        public IList<DisplayObject<Func<DBResultWrapper, ExportInfo, string>>> FileNamePartsOptions { get; private set; }

        /// <summary>
        /// A new selection also refreshes the FileNameExample preview through ExportPathChanged.
        /// </summary>
        public DisplayObject<Func<DBResultWrapper, ExportInfo, string>> SelectedFileNamePartsOption
        {
            get => selectedFileNamePartsOption;
            set
            {
                if ( Equals( selectedFileNamePartsOption, value ) ) {
                    return;
                }
                selectedFileNamePartsOption = value;
                NotifyPropertyChanged();
                ExportPathChanged();
            }
        }

        /// <summary>
        /// Computed on each read; the default option yields the sample handler's UserTypeName, then
        /// ".12345.png".
        /// </summary>
        public string FileNameExample
        {
            get {
                string fileName = SelectedFileNamePartsOption.Value( exampleResult, exampleExportInfo );
                return fileName + "." + exampleFileExt;
            }
        }

        /// <summary>
        /// The folder picker starts at the current directory; cancelling leaves BaseExportDir
        /// unchanged.
        /// </summary>
        private void BrowseFolder()
        {
            var folderBrowser = new FolderBrowserDialog {
                ShowNewFolderButton = true,
                SelectedPath = BaseExportDir
            };
            if ( folderBrowser.ShowDialog() == DialogResult.OK ) {
                BaseExportDir = folderBrowser.SelectedPath;
            }
        }

        private void ExportPathChanged()
        {
            NotifyPropertyChanged( nameof(FileNameExample) );
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when none is given.
        /// </summary>
        private void NotifyPropertyChanged( [CallerMemberName] string name = "" )
        {
            PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
        }

        public bool HasError => Error != null;
        public string ErrorMessage => Error?.Message;

        /// <summary>
        /// HasError and ErrorMessage derive from Error, so the setter notifies all three.
        /// </summary>
        public Exception Error
        {
            get => error;
            set
            {
                if ( Equals( error, value ) ) {
                    return;
                }
                error = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged( nameof(HasError) );
                NotifyPropertyChanged( nameof(ErrorMessage) );
            }
        }

        /// <summary>
        /// Setters in this block skip the notification when the value is unchanged.
        /// </summary>
        public double ExportedPercentage
        {
            get => exportedPercentage;
            set
            {
                if ( Equals( exportedPercentage, value ) ) {
                    return;
                }
                exportedPercentage = value;
                NotifyPropertyChanged();
            }
        }

        public int ExportedCount
        {
            get => exportedCount;
            set
            {
                if ( Equals( exportedCount, value ) ) {
                    return;
                }
                exportedCount = value;
                NotifyPropertyChanged();
            }
        }

        public int TotalExportCount
        {
            get => totalExportCount;
            set
            {
                if ( Equals( totalExportCount, value ) ) {
                    return;
                }
                totalExportCount = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Only the "Cancel" button is shown; the "OK" button is hidden.
        /// </summary>
        public bool ShowModalDialogTrue => false;
        public bool ShowModalDialogFalse => true;

        public bool IsModalDialogTrueEnabled => true;
        public bool IsModalDialogTrueDefault => false;

        /// <summary>
        /// Unlike the other setters, this one notifies even when the value is unchanged.
        /// </summary>
        public bool IsModalDialogFalseEnabled
        {
            get => isModalDialogFalseEnabled;
            private set
            {
                isModalDialogFalseEnabled = value;
                NotifyPropertyChanged();
            }
        }

        public string ContentForModalDialogTrue => "OK";
        public string ContentForModalDialogFalse => "Cancel";

        /// <summary>
        /// Does nothing; the Cancel button is disabled while Export runs.
        /// </summary>
        public void ModalDialogCancelled()
        {
        }

        /// <summary>
        /// Pairs a label with a value; ToString returns the label so list controls display
        /// Description.
        /// </summary>
        public class DisplayObject<T>
        {
            public string Description { get; }
            public T Value { get; }

            public DisplayObject( string description, T value )
            {
                Description = description;
                Value = value;
            }

            public override string ToString()
            {
                return Description;
            }
        }

        /// <summary>
        /// Treats the dialog's results as one point result; AllResultsLoaded becomes true after its
        /// single ResultCollectionContainer is added.
        /// </summary>
        private class LooseResultContainer : IGroupResultContainer
        {
            private readonly IEnumerable<IResult> results;

            public LooseResultContainer( IEnumerable<IResult> results )
            {
                this.results = results;
                PointResults = new ObservableCollection<ResultCollectionContainer>();
            }

            public ObservableCollection<ResultCollectionContainer> PointResults { get; }
            public string Name => string.Empty;
            public bool AllResultsLoaded => PointResults.Count == 1;

            public void BeginLoadGroupResults( DataManager.DataManager dataManager )
            {
                // Clearing raises a Reset that the dialog's handlers ignore.
                PointResults.Clear();

                // The grouping runs on a worker task; the add is marshalled to the UI dispatcher
                // and raises the event the dialog waits for.
                Task.Run( () => {
                    var container = new ResultCollectionContainer( results, "result summary" );

                    Application.Current.Dispatcher.Invoke( () => {
                        PointResults.Add( container );
                    } );
                } );
            }

            /// <summary>
            /// Loose results have no group metadata to write.
            /// </summary>
            public void ExportMetaData( string directory )
            {
            }
        }

        public class ResultCollectionContainer
        {
            public ResultCollectionContainer( IEnumerable<IResult> results, string collectionName )
            {
                // Only DBResultWrapper items are kept; other IResult types are dropped.
                Results = GetResults( results.OfType<DBResultWrapper>() );
                Name = collectionName;
            }

            public List<ResultContainer> Results { get; }
            public string Name { get; }

            private static List<ResultContainer> GetResults( IEnumerable<DBResultWrapper> pointResults )
            {
                var results = new List<ResultContainer>();

                // Groups results by the handler ExportManager picks for each, giving one
                // ResultContainer per handler.
                foreach ( var pointResultGrouping in pointResults.GroupBy( ExportManager.GetSupportingExportInfo ) ) {
                    results.Add( new ResultContainer( pointResultGrouping.Key, pointResultGrouping.ToList() ) );
                }

                return results;
            }
        }

        public class ResultContainer
        {
            public ResultContainer( ExportInfo exportHandler, IEnumerable<DBResultWrapper> results )
            {
                ExportHandler = exportHandler;
                Results = results;
            }

            public ExportInfo ExportHandler { get; }
            public IEnumerable<DBResultWrapper> Results { get; }
            public ExportStatus ExportStatus { get; set; }

            /// <summary>
            /// For example "X: 1 item" for one result and "X: 3 items" for three.
            /// </summary>
            public override string ToString()
            {
                int count = Results.Count();

                if ( count == 1 ) {
                    return ExportHandler.UserTypeName + ": 1 item";
                }

                return $"{ExportHandler.UserTypeName}: {count} items";
            }
        }

        public class ResultSummary : INotifyPropertyChanged
        {
            private readonly List<ResultContainer> results = new List<ResultContainer>();

            public event PropertyChangedEventHandler PropertyChanged;

            public ResultSummary(string name)
            {
                Name = name;
            }

            public string Name { get; }

            /// <summary>
            /// Regrouped on every read, merging containers with the same handler. Containers of 2
            /// and 3 results for one handler become one of 5. New objects are built each time, so
            /// their ExportStatus is NotExported.
            /// </summary>
            public IEnumerable<ResultContainer> Results {
                get
                {
                    return
                        from rcGrouping in results.GroupBy( rc => rc.ExportHandler )
                        select new ResultContainer( rcGrouping.Key, from rc in rcGrouping
                                                                    from res in rc.Results
                                                                    select res );
                }
            }

            internal void Add( ResultContainer resultContainer )
            {
                results.Add( resultContainer );

                // Notifies Results so bindings re-read the merged view.
                NotifyPropertyChanged( nameof(Results) );
            }

            private void NotifyPropertyChanged( [CallerMemberName] string name = "" )
            {
                PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( name ) );
            }
        }

        /// <summary>
        /// NotExported is the default, so new ResultContainer instances start there.
        /// </summary>
        public enum ExportStatus
        {
            NotExported,
            Exporting,
            Exported,
            Failed
        }

        /// <summary>
        /// BeginLoadGroupResults fills PointResults asynchronously, and AllResultsLoaded tells
        /// callers when it is complete.
        /// </summary>
        public interface IGroupResultContainer {
            bool AllResultsLoaded { get; }
            string Name { get; }
            ObservableCollection<ResultCollectionContainer> PointResults { get; }

            void BeginLoadGroupResults( DataManager.DataManager dataManager );
            void ExportMetaData( string directory );
        }
    }
}
