/*
 * Builds and wires the application's core objects in the constructor: settings, oscilloscope
 * models, worktable, devices, instrument controller, video view, tool managers, substrate and
 * chamber data, and last the helper services. StartLiveMode sets LiveMode to Starting, hands
 * progress, calibration, class-setup, shutdown and coordinate-system callbacks to the environment
 * initializer, loads settings, registers device and instrument initializations and then calls
 * InitManager.BeginInitialize. The calibration callback sets LiveMode to Running and builds the
 * operator and chamber dropdowns from production-database data, which the ProductionDatabaseCaller
 * created at the end of StartLiveMode provides. Shutdown runs through PrepareShutdown (only from
 * Running), Shutdown/ImmediateShutdown and ShowShutdownProgress, which sets ShutDown and raises
 * ShutdownFinished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

using Telvanex.Actions;
using Telvanex.Actions.Print3D;
using Telvanex.Base.Controls;
using Telvanex.Base.Utils;
using Telvanex.Classes;
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Data;
using Telvanex.Devices;
using Telvanex.Initialization;
using Telvanex.Services;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.StatusManager;
using Telvanex.Tools;
using Telvanex.Tools.ShortcutTools;
using Telvanex.Updater;
using Telvanex.Worktable;

using log4net;

namespace Telvanex
{
    /////////////////////////////////////////////////////////////////////

    public class Environment : IRequiredByShortcuts, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Token in the configured documentation URIs that SetHelpBaseUrl replaces with the
        /// "Major.Minor" assembly version.
        /// </summary>
        private const string VersionPlaceHolder = "{version}";
        

        /// <summary>
        /// Moves None -&gt; Starting (StartLiveMode) -&gt; Running (after the initialization dialog
        /// in ShowHardwareCalibrationProgress) -&gt; ShuttingDown (PrepareShutdown) -&gt; ShutDown
        /// (ShowShutdownProgress); Shutdown and PrepareShutdown branch on it.
        /// </summary>
        public LiveModeState LiveMode { get; private set; }

        #region Members to take off
        public Telvanex.Controls.VideoViewVM VideoControlVM { get; }
        public Telvanex.Classes.FunctionsUsedInPrinting3DAndListTool MultiUsedFunctions { get; }
        #endregion

        public Telvanex.StatusManager.StatusManagerVM StatusManager { get; }

        public Telvanex.Settings.SettingsHandler Settings { get; }

        /// <summary>
        /// Created first in the constructor because the script manager, collision checker, display
        /// manager and flavor it holds are read by almost everything built after it.
        /// </summary>
        public EnvironmentModel EnvironmentModel { get; }

        private readonly log4net.ILog logger;
        /// <summary>
        /// These four services stay null until InitializeServices runs at the end of the
        /// constructor.
        /// </summary>
        private EnvironmentInitializer environmentInitializer;
        private EnvironmentDialogService dialogService;
        private EnvironmentSettingsLoader settingsLoader;
        private EnvironmentMaintenanceChecker maintenanceChecker;
        /// <summary>
        /// Created only at the end of StartLiveMode, after the production database caller it wraps.
        /// </summary>
        private ProductionDatabaseService productionDatabaseService;
        public ListToolContext  ListToolContext { get; }

        public ToolBarVM ToolBarVM { get; }

        public ConsoleVM ConsoleVM { get; }

        public ScriptManagerVM ScriptManagerVM { get; }

       
        public ToolPool ToolPool { get; }

        public InitializationManager InitManager {get;}

        public DeviceManager DeviceManager { get; }

        public InstrumentController.InstrumentController InstrumentController { get; }

        public Worktable.Worktable Worktable { get; }

        /// <summary>
        /// Disposed in PrepareShutdown to stop its oscilloscope graph timer before settings are
        /// persisted.
        /// </summary>
        public PotentiostatToolVM PotentiostatVM { get; set; }

        public TemperatureControllerToolVM TemperatureControllerToolVM { get; set; }

        /// <summary>
        /// Public field that becomes the video UI parent of the DisplayManager and is disposed in
        /// ImmediateShutdown.
        /// </summary>
        public VideoView videoControl;

        #region Update Handling
        private UpdateHandler updateHandler;
        #endregion

        public StoringAndRestoringData StoringAndRestoringData;


        /// <summary>
        /// Fed at samplingFrequency / 8, about 2.604 Hz with the default 20.8333 Hz, while the
        /// temperature model below is fed at 1 Hz.
        /// </summary>
        internal OscilloscopeModel potentialOscilloscopeModel { get; private set; }
        internal OscilloscopeModel temperatureControllerOscilloscopeModel { get; private set; }

        

        private PrinterOperator printerOperator;
        public event EventHandler<PrinterOperator> PrinterOperatorChanged;

        public SubstrateNameClass SubstrateNameClass { get; set; }

        public ChamberInfoNew ChamberInfo { get; set; }

        /// <summary>
        /// Raises PrinterOperatorChanged only when the new value differs from the stored one, so
        /// assigning the same operator twice fires the event once.
        /// </summary>
        public PrinterOperator PrinterOperator
        {
            get { return printerOperator; }
            private set
            {
                if (printerOperator != value)
                {
                    printerOperator = value;
                    PrinterOperatorChanged?.Invoke(this, value);
                }
            }
        }
        /// <summary>
        /// Sorted by ShortName from the database in development mode, a single default operator
        /// otherwise; stays null when the loader yields no list.
        /// </summary>
        public IList<PrinterOperator> PrinterOperatorsList { get; private set; }

        public ProductionDatabaseAPICaller ProductionDatabaseCaller { get; private set; }

        /// <summary>
        /// Uses HasFlag, so any flavor that includes the Development bit counts as development
        /// mode.
        /// </summary>
        public bool IsDevelopmentMode
        {
            get { return EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development); }
        }

        public string MinorMajorCapaVersion
        {
            get
            {
                var version = System.Reflection.AssemblyName.GetAssemblyName(System.Reflection.Assembly.GetExecutingAssembly().Location).Version;
                return $"{version.Major}.{version.Minor}";
            }
        }

        /// <summary>
        /// Uses the file version rather than the assembly version, so it can hold all four parts
        /// and differ from MinorMajorCapaVersion.
        /// </summary>
        public string CapaVersionString
        {
            get { return "CAPA " + System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion; }
        }

        /// <summary>
        /// Asks the bot on every read; no value is cached here.
        /// </summary>
        public string FirmwareVersion
        {
            get { return this.EnvironmentModel.Bot.GetFwVersion(); }
        }

        public string AcsVersion
        {
            get { return this.EnvironmentModel.Bot.GetAcsVersion(); }
        }

        /// <summary>
        /// Static, so the most recently constructed Environment decides which manual link every
        /// caller sees.
        /// </summary>
        public static string LinkToCapaManual { get; private set; } = "";

        
        /// <summary>
        /// The backing field is static while the property is per instance, so all instances share
        /// one substrate name.
        /// </summary>
        private static string substrateName = "";
        public string SubstrateName
        {
            get { return substrateName; }
            // Raises PropertyChanged on every set, even when the name is unchanged.
            set
            {
                substrateName = value;
                NotifyPropertyChanged("SubstrateName");
            }
        }

        private DropdownDialogVM<PrinterOperator> dropdownDialogVM;
        public DropdownDialogVM<PrinterOperator> DropdownDialogVM
        {
            get { return dropdownDialogVM; }
            set
            {
                dropdownDialogVM = value;
                NotifyPropertyChanged("DropdownDialogVM");
            }
        }

        private DropdownDialogVM<PrintingChamber> dropdownDialogVMPrintingChambers;
        public DropdownDialogVM<PrintingChamber> DropdownDialogVMPrintingChambers
        {
            get { return dropdownDialogVMPrintingChambers; }
            set
            {
                dropdownDialogVMPrintingChambers = value;
                NotifyPropertyChanged("DropdownDialogVMPrintingChambers");
            }
        }

        public FunctionsForNavigation FuncNavigation { get; }

        public InkEjectionCalculator InkEjectionCalculator { get; private set; }

        public ImageProcessingClass ImageProcessingClass { get; private set; }

        
        ToolBarManager toolBarManager;
        public MappingAction MappingAction { get; private set; }

        /// <summary>
        /// Base rate from which the potentiostat oscilloscope rate is derived in the constructor.
        /// </summary>
        public double samplingFrequency = 20.833333333333332; //Hz
        internal PresentPrintStructuresOnVideoFeed PresentPrintStructuresOnFeed { get; private set; }

        private bool isNavigationEnabled = true;

        /// <summary>
        /// These three defaults replace the user's choices when not in development mode; see
        /// ApplyNonDevelopmentDefaults and the substrate block in the constructor.
        /// </summary>
        private const string DefaultSubstrateName = "Default";
        private const string DefaultChamberID = "0";
        private const string DefaultOperatorShortName = "???";

        public bool IsNavigationEnabled
        {
            get { return isNavigationEnabled; }
            set
            {
                isNavigationEnabled = value;
                NotifyPropertyChanged("IsNavigationEnabled");
            }
        }

        #region Initialization and Configuration

        /// <summary>
        /// The order of construction matters because later objects take earlier ones as arguments;
        /// objects given "this" receive an Environment whose later properties are still null at
        /// that point.
        /// </summary>
        public Environment(SoftwareFlavor flavor)
        {
            SetHelpBaseUrl();
            LinkToCapaManual = HelpBaseUrl;
            // Uses equality rather than HasFlag, so only the exact Development flavor gets the DEV
            // manual link, while the other checks accept combined flavors.
            if (flavor == SoftwareFlavor.Development)
            {
                LinkToCapaManual = HelpBaseUrlDEV;
            }

            EnvironmentModel = new EnvironmentModel(flavor);

            MappingAction = EnvironmentModel.ScriptManager.GetMappingAction();

            logger = LogFactory.GetLogger(typeof(Environment));

            this.ConsoleVM = new ConsoleVM();
            this.StatusManager = StatusManagerVM.GetOrCreateInstance();

            // Files are loaded here so the potentiostat VM below can read the global settings
            // document, and so StartLiveMode can later read the chamber and cantilever settings.
            this.Settings = new SettingsHandler();
            Settings.LoadOrInitFiles();

            this.potentialOscilloscopeModel = new OscilloscopeModel(this.samplingFrequency / 8);
            this.temperatureControllerOscilloscopeModel = new OscilloscopeModel(1);
            this.PotentiostatVM = new PotentiostatToolVM(this.Settings.GetGlobalSettingsDocument(), this.Settings.GetGlobalSettingsPath(), this.potentialOscilloscopeModel, this.EnvironmentModel);

            this.Worktable = new Worktable.Worktable(this);
            this.StoringAndRestoringData = new StoringAndRestoringData();



            //Script manager VM
            this.ScriptManagerVM = new ScriptManagerVM(this);

            this.InitManager = new InitializationManager(this.StatusManager);
            // Needs InitManager and StatusManager, so it must follow the line above.
            EnvironmentModel.PlateManager = new PlateManager(this.InitManager, this.StatusManager);
            this.ToolPool = new ToolPool(this.ConsoleVM);

            DeviceManager = new DeviceManager(this);
            // Depends on DeviceManager's temperature grabber, so it must come after DeviceManager
            // is built.
            this.TemperatureControllerToolVM = new TemperatureControllerToolVM(this.DeviceManager.TemperatureGrabber, this.temperatureControllerOscilloscopeModel);

            EnvironmentModel.DisplayManager = new DisplayManager(this.DeviceManager);
            this.InstrumentController = new InstrumentController.InstrumentController(this);


            this.MultiUsedFunctions = new FunctionsUsedInPrinting3DAndListTool(this.InstrumentController, this.DeviceManager, this.Worktable, this.EnvironmentModel.CollisionChecker);
            // Hands the batch lists owned by MultiUsedFunctions to the 3D printing batch
            // processor, so both work on the same lists.
            EnvironmentModel.ScriptManager.Printing3D.BatchProcessor.InjectBatchItems(MultiUsedFunctions.BatchItems, MultiUsedFunctions.ProcessedBatchItems);
            this.VideoControlVM = new VideoViewVM(this.Worktable, this.DeviceManager, this.StatusManager);
            this.videoControl = new VideoView(this.VideoControlVM, this);            
            EnvironmentModel.DisplayManager.SetVideoUiParent(this.videoControl);

            // Its tools are registered into ToolPool right away, and ListToolContext below
            // receives this manager directly.
            VideoToolManager dev_videoToolManager = new VideoToolManager(this.ToolPool, this.videoControl, this.DeviceManager.VideoFeed, this.EnvironmentModel.DisplayManager, this.InstrumentController, this.Worktable, this.DeviceManager);
            dev_videoToolManager.RegisterTools();

            this.ListToolContext = new ListToolContext(this, dev_videoToolManager);
            PresentPrintStructuresOnFeed = new PresentPrintStructuresOnVideoFeed(this.Worktable, this.ToolPool, EnvironmentModel.DisplayManager);

            

            

            #region SubstrateName
            this.SubstrateNameClass = new SubstrateNameClass(this.StoringAndRestoringData, this.MultiUsedFunctions, Worktable, Settings);
            this.ShowSubstrateNameConfigDialogCmd = this.SubstrateNameClass.ShowSubstrateNameConfigDialogCmd;

            // Forwards substrate name changes into SubstrateName, which raises PropertyChanged for
            // bindings.
            SubstrateNameClass.SubstrateNameChanged += (s) => { SubstrateName = s; };

            //do not ask for substrate name in non-DEV mode                   
            //skip the steps in the 3D printing list tool, that do things with the substrate
            if (!EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development))
            {
                StoringAndRestoringData.UseFixedSubstrate = true;
                StoringAndRestoringData.FixedSubstrateName = DefaultSubstrateName;
                StoringAndRestoringData.SubstrateName = DefaultSubstrateName;
                this.SubstrateNameClass.SubstrateName = DefaultSubstrateName;
                this.SubstrateNameClass.IsSubstrateConfirmed = true;
            }
            #endregion

            #region ChamberID
            // Starts with an empty chamber value; StartLiveMode restores the saved ID and the
            // calibration dialog may replace it with a database chamber.
            this.ChamberInfo = new ChamberInfoNew("", this.Settings);
            #endregion

            this.ToolBarVM = new ToolBarVM(this.ToolPool, this.ConsoleVM);
            toolBarManager = new ToolBarManager(this);

            this.FuncNavigation = new FunctionsForNavigation(DeviceManager.Bot, this.Worktable, this.InstrumentController);

            this.EnvironmentModel.SystemInfoReporter = new SystemInfoReporter(this, this.Settings);

            Telvanex.Base.Utils.HelpProvider.SetDevMode(flavor.HasFlag(SoftwareFlavor.Development));
            // Class command bindings apply to every Window type; each Environment constructed
            // registers another pair.
            RegisterCommandBindings();

            DebugConsoleCommands.RegisterCommands(this);

            // Initialize services - AFTER all core systems are available
            InitializeServices();
        }

        /// <summary>
        /// Runs last because these services take Settings, EnvironmentModel, StatusManager and
        /// InitManager, all of which must already exist.
        /// </summary>
        private void InitializeServices()
        {
            this.environmentInitializer = new EnvironmentInitializer(this, this.InitManager);
            this.dialogService = new EnvironmentDialogService(this.Settings, this.EnvironmentModel);
            this.settingsLoader = new EnvironmentSettingsLoader(this.Settings);
            this.maintenanceChecker = new EnvironmentMaintenanceChecker(this.Settings, this.EnvironmentModel, this.StatusManager);
        }

        #endregion Initialization and Configuration

        #region IRequiredByShortcuts Members

        public ICommand ShowChamberIDConfigDialogCmd { get; protected set; }

        public ICommand ShowSubstrateNameConfigDialogCmd { get; protected set; }



        /// <summary>
        /// Sets the data access.
        /// </summary>
        /// <param name="dbAccess">The database access.</param>
        public void SetDataAccess(DBConnector dbAccess)
        {
            this.EnvironmentModel.DataManager.SetDataAccess(dbAccess);
        }

        #endregion IRequiredByShortcuts Members

        #region INotifyPropertyChanged Members

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Setters in this class pass the property name explicitly; the CallerMemberName default
        /// covers calls without one.
        /// </summary>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String propertyName = "")
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion INotifyPropertyChanged Members

        public string HelpBaseUrl { get; private set; }
        public string HelpBaseUrlDEV { get; private set; }

        #region Private methods
        private void RegisterCommandBindings()
        {
            // Routes the static media bar delegate to the same DataManager.AddResult that the
            // AddToMediaBar command handler calls.
            ApplicationCommands.addToMediaBarAction = this.EnvironmentModel.DataManager.AddResult;

            CommandBinding AddToMediaBarCommandBinding = new CommandBinding(ApplicationCommands.AddToMediaBarCommand, AddToMediaBar);
            CommandManager.RegisterClassCommandBinding(typeof(Window), AddToMediaBarCommandBinding);

            CommandBinding ExportResultCommandBinding = new CommandBinding(ApplicationCommands.ExportResultCommand, ExportResult);
            CommandManager.RegisterClassCommandBinding(typeof(Window), ExportResultCommandBinding);
        }

        /// <summary>
        /// The dialog control is built on the application's dispatcher thread, and the modal dialog
        /// is shown only if progress is not already exactly 100, so an initialization that has
        /// already finished skips the dialog.
        /// </summary>
        private void ShowInitializationProgress()
        {
            StartupDialogVM dev_vm = new StartupDialogVM(this.InitManager);
            StartupDialog dev_ctrl = null;

            double dev_expectedFinalPercentage = 100;

            ActionHelper.Dispatch(Application.Current, () => dev_ctrl = new StartupDialog { DataContext = dev_vm });

            if (dev_vm.Percentage != dev_expectedFinalPercentage)
            {
                ModalDialogManager.GetInstance().ShowDialog("Hardware Initialization...", dev_ctrl, dev_vm);
            }
        }

        /// <summary>
        /// The finally block sets LiveMode to ShutDown and raises ShutdownFinished even if building
        /// or showing the dialog throws; the exception still propagates afterwards.
        /// </summary>
        private void ShowShutdownProgress(InitializationManager initManager)
        {
            try
            {          
                StartupDialogVM dev_vm = new StartupDialogVM(initManager);
                StartupDialog dev_ctrl = null;
                double dev_expectedFinalPercentage = 100;
                ActionHelper.Dispatch(Application.Current, () => dev_ctrl = new StartupDialog { DataContext = dev_vm });
             
                if (dev_vm.Percentage != dev_expectedFinalPercentage)
                {
                    ModalDialogManager.GetInstance().ShowDialog("Hardware Shutdown...", dev_ctrl, dev_vm);
                }
            }
            finally
            {
                this.LiveMode = LiveModeState.ShutDown;
                ShutdownFinished?.Invoke();
            }
        }

        /// <summary>
        /// Raised on the shutdown thread once the shutdown progress has ended; the main window
        /// closes then.
        /// </summary>
        public event Action ShutdownFinished;

        /// <summary>
        /// InkEjectionCalculator and ImageProcessingClass stay null until the initializer invokes
        /// this callback.
        /// </summary>
        private void InitOfClasses()
        {
            InkEjectionCalculator = new InkEjectionCalculator(DeviceManager);
            this.ImageProcessingClass = new ImageProcessingClass(this);
        }

        /// <summary>
        /// Both dropdown VMs are created only in ShowHardwareCalibrationProgress, so before that
        /// this call changes nothing.
        /// </summary>
        public void EnableDisableDropdowns(bool enable)
        {
            if (DropdownDialogVM != null)
                DropdownDialogVM.IsDropdownEnabled = enable;

            if (this.DropdownDialogVMPrintingChambers != null)
                DropdownDialogVMPrintingChambers.IsDropdownEnabled = enable;
        }

        /// <summary>
        /// The modal initialization dialog must close before LiveMode becomes Running and the
        /// operator and chamber dropdowns are built.
        /// </summary>
        private void ShowHardwareCalibrationProgress()
        {
            //Show startup dialog
            WorktableInitDialogVM dev_vm = new WorktableInitDialogVM(this);
            WorktableInitDialog dev_ctrl = null;
            ActionHelper.Dispatch(Application.Current, () => dev_ctrl = new WorktableInitDialog { DataContext = dev_vm });
            ModalDialogManager.GetInstance().ShowDialog("Initialize system", dev_ctrl, dev_vm);

            this.LiveMode = LiveModeState.Running;
            #region Show Substrate Name dialog and printing chamber Dialog
            //Show Substrate Name dialog
            StringInputDialogVM stringInputDialogVM = new StringInputDialogVM();
            StringInputDialog stringInputDialog = null;
            ActionHelper.Dispatch(Application.Current, () => stringInputDialog = new StringInputDialog { DataContext = stringInputDialogVM });

            // Item1 of the returned tuple is the operator list; it may be null, which the
            // null-conditional OrderBy keeps as null.
            var printerOperatorAndPlateLoadedListBare = dialogService.LoadPrinterOperators(ProductionDatabaseCaller);
            var printOperatorListBare = printerOperatorAndPlateLoadedListBare.Item1;
            var printOperatorList = printOperatorListBare?.OrderBy(o => o.ShortName).ToList();

            this.PrinterOperatorsList = printOperatorList;
            // The alphabetically first operator by ShortName becomes the default; an empty or null
            // list leaves PrinterOperator null.
            this.PrinterOperator = this.PrinterOperatorsList?.FirstOrDefault();//set default (first) printer operator, otherwise, the user should select one
            //show dialog with printer operator combo box
            this.DropdownDialogVM = new DropdownDialogVM<PrinterOperator>("Select operator", "ShortName", printOperatorList);
            // A user selection assigns PrinterOperator, whose setter raises
            // PrinterOperatorChanged.
            DropdownDialogVM.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SelectedItem")
                {
                    this.PrinterOperator = DropdownDialogVM.SelectedItem;
                }
            };

            //get printing chamber ID dialog
            var tuplePrintingChamberList = dialogService.LoadPrintingChamberIDs(ProductionDatabaseCaller);

            // Create default chamber object
            PrintingChamber defaultChamberValue = null;
            
            // Example: saved ID "3" and a chamber with Id 3 in the list picks that chamber; saved
            // "abc" fails to parse and falls back to Item2 with a warning; an empty or null list
            // falls back to Item2 without a warning.
            if (tuplePrintingChamberList.Item1 != null && tuplePrintingChamberList.Item1.Count > 0)
            {
                // Try to find chamber matching the saved ID
                int savedChamberId;
                if (int.TryParse(Settings.ChamberSettings.ChamberID, out savedChamberId))
                {
                    defaultChamberValue = tuplePrintingChamberList.Item1
                        .FirstOrDefault(c => c.Id == savedChamberId);
                }

                if (defaultChamberValue == null)
                {
                    // Saved chamber ID not found - use default from database
                    defaultChamberValue = tuplePrintingChamberList.Item2;
                    logger.Warn("Saved chamber ID '" + Settings.ChamberSettings.ChamberID + "' not found. Using default.");
                }
            }
            else
            {
                // No chambers loaded from database - use default (will be created/used internally)
                defaultChamberValue = tuplePrintingChamberList.Item2;
            }

            // Synchronously update ChamberInfo with the default chamber ID
            if (defaultChamberValue != null)
            {
                // Sets ChamberInfo before the dropdown exists, so the chamber ID is correct even
                // if the user never touches the selection.
                ChamberInfo.SetChamberValue(defaultChamberValue.Id.ToString());
            }

            this.DropdownDialogVMPrintingChambers = new DropdownDialogVM<PrintingChamber>("Select Chamber ID", "Name", tuplePrintingChamberList.Item1);
            // Assigned before the handler below is attached, so this initial selection does not
            // run that handler.
            this.DropdownDialogVMPrintingChambers.SelectedItem = defaultChamberValue;
            DropdownDialogVMPrintingChambers.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "SelectedItem")
                {
                    // The chamber ID is stored as the decimal string of the selected chamber's Id.
                    ChamberInfo.ChamberID = $"{DropdownDialogVMPrintingChambers.SelectedItem.Id}";
                }
                else if (e.PropertyName == "IsItemConfirmed")
                {
                    ChamberInfo.IsChamberIDConfirmed = DropdownDialogVMPrintingChambers.IsItemConfirmed;
                }
            };

            // Show CERES serial dialog if needed
            dialogService.ShowCERESSerialDialogIfNeeded(stringInputDialogVM, stringInputDialog);

            // Outside development mode the database-driven operator and chamber choices are
            // overwritten with fixed defaults.
            if (!this.IsDevelopmentMode)
            {
                this.ApplyNonDevelopmentDefaults();
            }
     

            #endregion Show Substrate Name dialog and printing chamber Dialog
        }

        private void ApplyNonDevelopmentDefaults()
        {
            SubstrateNameClass.SubstrateName = DefaultSubstrateName;
            SubstrateNameClass.IsSubstrateConfirmed = true;

            // Sets chamber ID "0" and marks it confirmed, so no chamber confirmation is needed.
            this.ChamberInfo.SetChamberValue(DefaultChamberID);
            this.ChamberInfo.IsChamberIDConfirmed = true;

            var defaultOperator = new PrinterOperator("Default Operator", DefaultOperatorShortName);

            this.PrinterOperatorsList = new List<PrinterOperator> { defaultOperator };
            this.PrinterOperator = defaultOperator;

            // The cast holds because PrinterOperatorsList was assigned a List two lines above; the
            // new VM replaces the one whose SelectedItem subscription was attached earlier.
            this.DropdownDialogVM = new DropdownDialogVM<PrinterOperator>("Select operator", "ShortName", (List<PrinterOperator>)PrinterOperatorsList);
            this.DropdownDialogVM.IsItemConfirmed = true;
        }

        /// <summary>
        /// The command parameter is either a single IResult or a sequence of them; a null or empty
        /// sequence returns without showing anything.
        /// </summary>
        private void ExportResult(object sender, ExecutedRoutedEventArgs e)
        {
            IResult result = e.Parameter as IResult;
            ResultExportDialogVM resultExportDialogVM = null;
            string dlgTitle = null;
            if (result != null)
            {
                dlgTitle = $"Save result as...";
                resultExportDialogVM = new ResultExportDialogVM(
                    this.Settings.SystemSettings.BaseExportDirectory,
                    this.EnvironmentModel.DataManager,
                    new IResult[] { result });
            }
            else
            {
                IEnumerable<IResult> results = e.Parameter as IEnumerable<IResult>;
                if (results == null || !results.Any())
                {
                    return;
                }

                // For example three results give the title "Save 3 results in...".
                dlgTitle = $"Save {results.Count()} results in...";
                resultExportDialogVM = new ResultExportDialogVM(
                    this.Settings.SystemSettings.BaseExportDirectory,
                    this.EnvironmentModel.DataManager,
                    results);
            }

            ResultExportDialog dlg = new ResultExportDialog { DataContext = resultExportDialogVM };

            // The dialog is shown from a thread-pool task, so the command handler returns at once;
            // a failure to show it is logged, not rethrown.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    ModalDialogManager.GetInstance().ShowDialog(dlgTitle, dlg, resultExportDialogVM);

                }
                catch (Exception ex)
                {
                    logger.Error("Failed to show export result dialog", ex);
                }
            });
        }

        private void AddToMediaBar(object sender, ExecutedRoutedEventArgs e)
        {
            // Parameters that are not an IResult are ignored.
            IResult dev_result = e.Parameter as IResult;

            if (dev_result != null)
            {
                this.EnvironmentModel.DataManager.AddResult(dev_result);
            }
        }

        #endregion Private methods


        /// <summary>
        /// Start the Environment in live mode i.e. start hardware initialization procedure.
        /// </summary>
        internal void StartLiveMode()
        {
            // Set before any initialization is registered, so a Shutdown during startup takes the
            // Starting branch and runs ImmediateShutdown.
            LiveMode = LiveModeState.Starting;


            // Only hands these methods to the initializer; it decides when each one runs.
            environmentInitializer.RegisterInitializations(
                this.ShowInitializationProgress,
                this.ShowShutdownProgress,
                this.ShowHardwareCalibrationProgress,
                this.InitOfClasses,
                this.Shutdown,
                this.InitializeCoordinateSystems);

            settingsLoader.LoadAllSettings(this.EnvironmentModel.DataManager, this.ToolPool.GetViewManager<VideoToolManager>(), this.StatusManager);

            // The collision model is configured first; the log lines below then report whether it
            // relies on defaulted or configured consumable geometry.
            this.EnvironmentModel.ConfigureCollisionModel(this.Settings.CantileverSettings);

            if (this.Settings.CantileverSettings.IsUsingDefaultConsumableGeometry)
            {
                // We fell back to compile-time defaults - the operator should know which
                // measurement this specific machine is actually relying on.
                logger.Warn("Collision check running on assumed consumable geometry: " +
                    this.Settings.CantileverSettings.DescribeDefaultedConsumableGeometry() +
                    ". State these in global_settings.xml under settings/cantilever.");
            }
            else
            {
                logger.Info(
                    $"Collision check: adapter {this.Settings.CantileverSettings.AdapterVersion}, " +
                    $"voxel padding {this.Settings.CantileverSettings.VoxelPaddingDiameterInMicrometer} um.");
            }
            // Worktable and toolbar tools are set up before the device, instrument and system-info
            // initializations are registered.
            this.Worktable.Init();
            toolBarManager.RegisterTools(this);
            
            
            this.DeviceManager.RegisterInitializations();
            this.InstrumentController.RegisterInitializations();

            this.EnvironmentModel.SystemInfoReporter.RegisterInitializations();

            // Seed the PrintPropertiesStore with the calibration-time basis pulled from settings.
            this.EnvironmentModel.PrintPropertiesStore.IoninkPreparationDate = this.Settings.CantileverSettings.IoninkPreparationDate;

            // Restore the last-used chamber ID (must happen after Settings.LoadOrInitFiles() which was called in Environment constructor)
            this.ChamberInfo.SetChamberValue(this.Settings.ChamberSettings.ChamberID);

            // Starts initialization only after all registrations above, so every registered step
            // is included.
            InitManager.BeginInitialize();

            // Check for software updates.
            CheckForUpdates();

            // Check rail lubrication status and notify if re-lubrication is needed
            maintenanceChecker.CheckRailLubricationStatus();
            
            var isDevMode = EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development);

            // The development flag is passed so the caller can pick its mode; the database version
            // check right after depends on this instance.
            ProductionDatabaseCaller = new ProductionDatabaseAPICaller(this.Settings.SystemSettings, isDevMode);

            // Initialize and check database version - AFTER ProductionDatabaseCaller is created and loaded
            this.productionDatabaseService = new ProductionDatabaseService(this.ProductionDatabaseCaller);
            this.productionDatabaseService.CheckDatabaseVersion();
        }//End StartLiveMode


        /// <summary>
        /// Creates a new handler on every call; PrepareShutdown and ImmediateShutdown stop the most
        /// recent one.
        /// </summary>
        private void CheckForUpdates()
        {
            updateHandler = new UpdateHandler(this.StatusManager);
            updateHandler.StartCheckForUpdates();
        }

        /// <summary>
        /// Logs and throws InvalidOperationException if the worktable or the bot's active
        /// configuration is missing, instead of setting up partial coordinate systems.
        /// </summary>
        private void InitializeCoordinateSystems()
        {
            if (this.Worktable == null || this.DeviceManager?.Bot?.ActiveConfiguration == null)
            {
                logger.Error("Cannot initialize coordinate systems - Worktable or Bot configuration is null");
                throw new System.InvalidOperationException("Worktable or Bot configuration is not initialized");
            }

            this.Worktable.SetupCoordinateSystems(this.DeviceManager.Bot.CoordinateSystem);
            this.Worktable.SetBottomCameraOffset(this.DeviceManager.Bot.ActiveConfiguration.BottomCameraOffset);
            this.Worktable.SetTopCameraOffset(this.DeviceManager.Bot.ActiveConfiguration.TopCameraOffset);
            this.Worktable.SetProbeOffset(this.DeviceManager.Bot.ActiveConfiguration.ProbeOffset);
            // The substrate angle starts at 0 degrees, and the same offset and angle become both
            // the current and the default substrate placement.
            this.Worktable.SetSubstrateOffsetAndAngle(this.DeviceManager.Bot.ActiveConfiguration.SubstrateCoordinateOffset, Telvanex.Shared.Units.Angle.FromDegrees(0), true);
            this.Worktable.SetDefaultSubstrateOffsetAndAngle(this.DeviceManager.Bot.ActiveConfiguration.SubstrateCoordinateOffset, Telvanex.Shared.Units.Angle.FromDegrees(0), true);

            // The mapping tool is subscribed to future substrate coordinate changes and then
            // called once with the initial offset so it starts in sync; each further call of this
            // method adds another subscription.
            this.Worktable.SubstrateCoordinatesAreSet += this.EnvironmentModel.ScriptManager.Printing3D.SetRotationCenterAndAngleMappingTool;
            this.EnvironmentModel.ScriptManager.Printing3D.SetRotationCenterAndAngleMappingTool(this.DeviceManager.Bot.ActiveConfiguration.SubstrateCoordinateOffset, Telvanex.Shared.Units.Angle.FromDegrees(0));
        }

        /// <summary>
        /// Prepares controlled shutdown sequence - saves settings, hides UI, shows progress dialog.
        /// </summary>
        internal void PrepareShutdown()
        {
            // Only a Running environment is prepared; from Starting, None or a later state this
            // returns without persisting anything.
            if (LiveMode != LiveModeState.Running)
            {
                return;
            }
            this.LiveMode = LiveModeState.ShuttingDown;

            // Errors are logged and shown through the status manager, but LiveMode stays
            // ShuttingDown.
            try
            {
                //Shut down DataManager assinged oscilloscope graph Timer
                this.PotentiostatVM?.Dispose();

                // Persist shortcuts AND settings (including chambers) before controlled shutdown
                this.Settings?.Persist();

                updateHandler?.Shutdown();
            }
            catch (Exception ex)
            {
                this.logger?.Error("Error during shutdown preparation", ex);
                StatusManagerVM.ShowAndLog(ex, ErrorSeverityLevels.Error);
            }
        }

        /// <summary>
        /// Closes the Environment in live mode i.e. shut down the hardware.
        /// </summary>
        internal void Shutdown()
        {
            // After PrepareShutdown the state is ShuttingDown, so this switch then does nothing;
            // ImmediateShutdown runs here only from Starting or Running.
            switch (this.LiveMode)
            {
                case LiveModeState.None:
                    return;

                case LiveModeState.Starting:
                case LiveModeState.Running:
                    // Controlled shutdown sequence - hardware is running
                   
                    // Settings already saved in PrepareShutdown()
                    ImmediateShutdown();
              

                    break;

                case LiveModeState.ShuttingDown:
                case LiveModeState.ShutDown:
                    // Hardware shutdown already in progress or completed
                    break;

                default:
                    return;
            }
        }

        internal void ImmediateShutdown()
        {
            // Each step has its own try block so a failing component does not stop the rest from
            // shutting down; LiveMode is not changed here.
            try { this.ProductionDatabaseCaller?.Shutdown(); }
            catch (Exception ex) { this.logger?.Error("Error disposing ProductionDatabaseCaller", ex); }

            try { this.videoControl?.Dispose(); }
            catch (Exception ex) { this.logger?.Error("Error disposing videoControl", ex); }

            try { this.ConsoleVM?.Dispose(); }
            catch (Exception ex) { this.logger?.Error("Error disposing ConsoleVM", ex); }

            // Persist shortcuts AND settings before immediate shutdown
            try { this.Settings?.Persist(); }
            catch (Exception ex) { logger?.Error("Error persisting settings", ex); }
            try { this.InstrumentController?.ImmediateShutdown(); }
            catch (Exception ex) { logger?.Error("Error during InstrumentController shutdown", ex); }
            try { DeviceManager?.ImmediateShutdown(); }
            catch (Exception ex) { logger?.Error("Error during DeviceManager shutdown", ex); }
            try { this.EnvironmentModel.DisplayManager?.Dispose(); }
            catch (Exception ex) { logger?.Error("Error during DisplayManager shutdown", ex); }
            try { this.ScriptManagerVM?.Dispose(); }
            catch (Exception ex) { logger?.Error("Error during ScriptManagerVM shutdown", ex); }
            updateHandler?.Shutdown();
        }

        #region Version Regarding Methods
        private void SetHelpBaseUrl()
        {

            string version = GetDocumentationStringVersion();
            // A configured URI containing {version} with an assembly version 3.7 gets "3.7" in
            // that place.
            HelpBaseUrl = Telvanex.Properties.Settings.Default.Documentation_ServerUri.ToString().Replace(VersionPlaceHolder, version);
            HelpBaseUrlDEV = Telvanex.Properties.Settings.Default.Documentation_ServerUri_DEV.ToString().Replace(VersionPlaceHolder, version);
        }

        /// <summary>
        /// Static and identical in result to MinorMajorCapaVersion, so it can be used before an
        /// Environment exists, as SetHelpBaseUrl does at the start of the constructor.
        /// </summary>
        internal static string GetDocumentationStringVersion()
        {
            var version = System.Reflection.AssemblyName.GetAssemblyName(System.Reflection.Assembly.GetExecutingAssembly().Location).Version;
            return $"{version.Major}.{version.Minor}";
        }


        #endregion

    }
}
