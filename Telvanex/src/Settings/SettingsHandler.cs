/*
 * Loads and saves the application's settings from two XML files: a per-user file under local
 * application data and a machine-wide global file under common application data. LoadOrInitFiles
 * must run first. It resolves both paths, renames older settings.xml files, and loads each file
 * into an XmlDocument that always has a "settings" root. Each Load method then finds its section
 * element by name in one or both documents and reads it into a settings object, applying the two
 * documents in an order that differs per section, and reports parse errors through a callback or a
 * status publisher instead of throwing. Presets are read lazily from the user document and applied
 * by handing each driver preset to the first active driver settings that accepts it. Persist
 * writes every section back into the in-memory documents and then to disk, and writes the global
 * file only when some section reports a global change.
 */
namespace Telvanex.Settings
{
    using Telvanex.Devices;
    using Telvanex.Shared;
    using Telvanex.Shared.Logging;
    using Telvanex.StatusManager;
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml;

    public class SettingsHandler : INotifyPropertyChanged
    {
        readonly ILog logger;

        /// <summary>
        /// Set by InitSettingFiles and null before LoadOrInitFiles runs; PersistSettings writes the
        /// user document here.
        /// </summary>
        string userSettingsPath;
        /// <summary>
        /// The global document is written here and also copied from here by BackupSettingsFile.
        /// </summary>
        string globalSettingsPath;
        /// <summary>
        /// Null means the presets have not been loaded yet. LoadPresets returns early once this is
        /// non-null, and PersistPresets leaves the stored presets section untouched while it is
        /// null.
        /// </summary>
        List<Preset> presets;

        /// <summary>
        /// After LoadOrInitSettingsFile each document has a "settings" root, which GetNode and the
        /// Persist methods rely on without checking.
        /// </summary>
        XmlDocument userSettingsDoc, globalSettingsDoc;

        /// <summary>
        /// Only the starting capacity of the buffer one section is serialized into; the
        /// StringBuilder grows past it for larger sections.
        /// </summary>
        const int TargetBufferSize = 2048;

        /// <summary>
        /// Section element names under the "settings" root, shared by the global and the user
        /// document. Changing one means existing files no longer match it, so that section loads as
        /// defaults and is written under the new name.
        /// </summary>
        const string SettingsNodeSystem = "system";
        const string SettingsNodeMicroscope = "microscope";
        const string SettingsNodeXYStage = "xystage";
        public string SettingsNodeBot { get; } = "bot";
        const string SettingsNodePipeline = "pipeline";
        const string SettingsNodeLayout = "systemlayout";
        const string SettingsNodePrinter3D = "printer3d";
        const string SettingsNodeMapping = "mapping";
        const string SettingsNodePresets = "presets";
        const string SettingsNodePlates = "plates";
        const string SettingsNodePressureController = "pressurecontroller";
        const string SettingsNodeCantileverSettings = "cantilever";
        const string SettingsNodeChamberSettings = "chamber";
        const string SettingsNodeLocationsInFileSystem = "locations";
        const string SettingsNodeIontipFlowMonitoring = "iontipflowmonitoring";

        /// <summary>
        /// Serializes the first lazy load in the Presets getter so that only one thread runs
        /// LoadPresets.
        /// </summary>
        readonly object presetsLock = new object();

        public event EventHandler PresetsChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        internal SettingsHandler()
        {
            // SystemSettings and InstrumentSettings are created here and so are never null; the
            // plate, cantilever, chamber and ion tip sections stay null until their Load method
            // runs.
            this.logger = LogFactory.GetLogger(typeof(SettingsHandler));
            this.SystemSettings = new SystemSettings();
            this.InstrumentSettings = new InstrumentSettingsVM();
        }

        /// <summary>
        /// Set by InitSettingFiles to a "SettingsBackups" folder beside the global settings file.
        /// </summary>
        public string DestinationBackupFolderPath { get; private set; }

        public SystemSettings SystemSettings { get; }
        public InstrumentSettingsVM InstrumentSettings { get; }
        public PlateSettingsV1 PlateSettings { get; private set; }
        public CantileverSettings CantileverSettings { get; private set; }
        public ChamberSettings ChamberSettings { get; private set; }
        public IontipFlowMonitoringSettings IontipFlowMonitoringSettings { get; private set; }

        /// <summary>
        /// Evaluated again on each enumeration, so it reflects whichever drivers are active at the
        /// moment a preset is applied.
        /// </summary>
        public IEnumerable<IPresetSupport> SettingsSupportingPresets => this.InstrumentSettings.GetActiveDriverSettings().OfType<IPresetSupport>();

        /// <summary>
        /// Returns the live document, so edits made through it are written out on the next persist
        /// of the global settings.
        /// </summary>
        public XmlDocument GetGlobalSettingsDocument()
        {
            return this.globalSettingsDoc;
        }

        /// <summary>
        /// The file the global settings document is written to, whether or not it existed at start.
        /// </summary>
        public string GetGlobalSettingsPath()
        {
            return this.globalSettingsPath;
        }

        /// <summary>
        /// Returns the live document; edits are written on the next user persist, which Persist
        /// always performs.
        /// </summary>
        public XmlDocument GetUserSettingsDocument()
        {
            return this.userSettingsDoc;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region [ Thread-Safe Handling of the presets list ]

        /// <summary>
        /// The outer null check avoids taking the lock after the first load, and the inner check
        /// under the lock stops a second racing thread from loading again. The read-only wrapper
        /// reads the live list, so later AddPreset and RemovePreset calls show through it.
        /// </summary>
        internal ReadOnlyCollection<Preset> Presets
        {
            get
            {
                if (this.presets == null)
                {
                    lock (this.presetsLock)
                    {
                        if (this.presets == null)
                        {
                            this.LoadPresets();
                        }
                    }
                }
                return this.presets.AsReadOnly();
            }
        }

        /// <summary>
        /// Expects the list to be loaded already, through Presets or LoadPresets. It raises
        /// PresetsChanged with null event arguments.
        /// </summary>
        internal void AddPreset(Preset preset)
        {
            this.presets.Add(preset);
            this.OnPresetsChanged(null);
        }

        /// <summary>
        /// List.Remove drops only the first equal item. PresetsChanged is raised even when nothing
        /// was removed.
        /// </summary>
        internal void RemovePreset(Preset preset)
        {
            this.presets.Remove(preset);
            this.OnPresetsChanged(null);
        }

        protected virtual void OnPresetsChanged(EventArgs e)
        {
            this.PresetsChanged?.Invoke(this, e);
        }

        #endregion


        #region [ Public methods and properties ]

        /// <summary>
        /// Must run before any Load or Persist method, because GetNode and PersistSettings use the
        /// paths and documents set here. Paths are resolved before the documents are loaded from
        /// them.
        /// </summary>
        internal void LoadOrInitFiles()
        {
            logger.Info("Initializing settings management");
            this.InitSettingFiles();
            this.InitSettingDocuments();
            logger.Info("Settings management initialized");
        }

        /// <summary>
        /// Reads the user section first, by deserializing and copying into the existing
        /// SystemSettings, then the global section through ReadXml on that same object, so values
        /// in the global file are applied last. Parse errors are logged and published as status
        /// messages, and tm.BindTo runs whether or not loading failed.
        /// </summary>
        internal void LoadSystemSettings(DataManager.DataManager dm, Tools.VideoToolManager tm, StatusManagerVM publisher)
        {
            if (dm == null)
            {
                throw new ArgumentNullException("dm");
            }
            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }

            var userNode = this.GetNode(SettingsNodeSystem, Shared.DriverSettingsType.User);
            var globalNode = this.GetNode(SettingsNodeSystem, Shared.DriverSettingsType.Global);

            try
            {
                if (this.HasChild(userNode))
                {
                    // FirstChild is the serialized settings element inside the "system" section.
                    var loadedSettings = Settings.SystemSettings.Deserialize(userNode.FirstChild);
                    this.SystemSettings.InitializeFrom(loadedSettings);
                }

                if (HasChild(globalNode))
                {
                    // ReadXml continues on the same instance that the user values were copied
                    // into, so only what the global section contains replaces them.
                    var reader = new XmlNodeReader(globalNode.FirstChild);
                    reader.EnforceRead();
                    this.SystemSettings.ReadXml(reader);
                }
            }
            catch (XmlException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
            catch (SerializationException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is XmlException || ex.InnerException is SerializationException)
            {
                this.LogAndDisplayError("System", ex.InnerException, publisher);
            }

            // Initialization of the VideoToolManager is tighly coupled to the lifetime of the SystemResources.
            // So the tool manager gets the responsibility to initialize with settings once at this point.
            tm.BindTo(this.SystemSettings);
        }

        /// <summary>
        /// Maps the device type to its section and configures the driver from the global section
        /// and then from the user section, so user values are applied last. Parse errors go to the
        /// logger and errorReporter, after which the current settings are still loaded and bound;
        /// other exception types propagate.
        /// </summary>
        internal void LoadDeviceSettings(DeviceTypes type, IConfigurableDevice device, Action<string> errorReporter)
        {
            string nodeName = null;

            switch (type)
            {
                case DeviceTypes.Microscope:
                    nodeName = SettingsNodeMicroscope;
                    break;
                case DeviceTypes.XYStage:
                    nodeName = SettingsNodeXYStage;
                    break;
                case DeviceTypes.Bot:
                    nodeName = SettingsNodeBot;
                    break;
                case DeviceTypes.PressureController:
                    nodeName = SettingsNodePressureController;
                    break;
                default:
                    // A DeviceTypes value without a case here throws, so a new device type needs a
                    // mapping added.
                    throw new ArgumentOutOfRangeException("type");
            }

            var globalNode = this.GetNode(nodeName, Shared.DriverSettingsType.Global);
            var userNode = this.GetNode(nodeName, Shared.DriverSettingsType.User);

            try
            {
                // Apply configuration file by(!) order
                if (this.HasChild(globalNode))
                {
                    logger.Debug("Applying global config for " + type);
                    device.ConfigureDriver(globalNode.FirstChild, errorReporter);
                }

                if (this.HasChild(userNode))
                {
                    logger.Debug("Applying user config for " + type);
                    device.ConfigureDriver(userNode.FirstChild, errorReporter);
                }
            }
            catch (XmlException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }
            catch (SerializationException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }

            //Load current settings from microscope driver
            device.LoadCurrentSettings();
            device.BindSettings();
        }

        /// <summary>
        /// Runs once; after the field is set, later calls return at once. Only the user document is
        /// read. For 4 Preset elements, progress is reported as 25, 50, 75 and 100.
        /// </summary>
        internal void LoadPresets(Action<double> indicateProgress = null)
        {
            if (this.presets != null)
            {
                return;
            }

            var presets = new List<Preset>();

            var userNode = this.GetNode(SettingsNodePresets, Shared.DriverSettingsType.User);
            if (this.HasChild(userNode))
            {
                try
                {
                    // Selects only the direct "Preset" children of the presets section.
                    var presetNodes = userNode.SelectNodes("Preset");
                    for (int i = 0; i < presetNodes.Count; i++)
                    {
                        var preset = Preset.Deserialize(presetNodes[i]);
                        // A null result is skipped but still counts toward progress, so the last
                        // report is 100 even if fewer presets were kept.
                        if (preset != null)
                        {
                            presets.Add(preset);
                        }

                        if (indicateProgress != null)
                        {
                            indicateProgress(((i + 1) * 100.0) / presetNodes.Count);
                        }
                    }
                }
                catch (XmlException ex)
                {
                    // Presets parsed before the error are kept, and the rest of the section is
                    // skipped.
                    this.logger.Error("An error occurred during deserialization of presets: " + ex.Message, ex);
                }
                catch (SerializationException ex)
                {
                    this.logger.Error("An error occurred during deserialization of presets: " + ex.Message, ex);
                }
            }

            // The field stays null until the list is complete, so the unlocked check in Presets
            // sees either null or the whole list.
            this.presets = presets;
        }

        /// <summary>
        /// Installs defaults first, so a missing or empty global section still leaves usable
        /// settings. Only the global document is read, and on a parse error the defaults remain,
        /// because the loaded object is assigned only after Deserialize succeeds.
        /// </summary>
        internal void LoadPipelineSettings(Action<string> errorReporter)
        {
            this.InstrumentSettings.VideoPipelineSettings = new PipelineSettings();

            var globalNode = this.GetNode(SettingsNodePipeline, Shared.DriverSettingsType.Global);
            if (!this.HasChild(globalNode))
            {
                return;
            }

            try
            {
                var loadedSettings = PipelineSettings.Deserialize(globalNode.FirstChild);
                this.InstrumentSettings.VideoPipelineSettings = loadedSettings;
            }
            catch (XmlException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }
            catch (SerializationException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }
        }

        internal void LoadLayoutSettings(Action<string> errorReporter)
        {
            // Same pattern as the pipeline: defaults first, global section only, and replacement
            // only on success.
            this.InstrumentSettings.LayoutSettings = new LayoutSettings();

            var globalNode = this.GetNode(SettingsNodeLayout, Shared.DriverSettingsType.Global);
            if (!this.HasChild(globalNode))
            {
                return;
            }

            try
            {
                var loadedSettings = LayoutSettings.Deserialize(globalNode.FirstChild);
                this.InstrumentSettings.LayoutSettings = loadedSettings;
            }
            catch (XmlException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }
            catch (SerializationException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// Reads the global section and then the user section into the same object, so user values
        /// are applied last. Because ReadXml fills the object in place, an error in the user part
        /// leaves the global values already applied.
        /// </summary>
        internal void LoadPrinter3DSettings(StatusManagerVM publisher)
        {
            try
            {
                InstrumentSettings.Printer3DSettings = new Printer3DSettingsV1();
                var globalNode = this.GetNode(SettingsNodePrinter3D, Shared.DriverSettingsType.Global);
                if (this.HasChild(globalNode))
                {
                    var reader = new XmlNodeReader(globalNode.FirstChild);
                    reader.EnforceRead();
                    this.InstrumentSettings.Printer3DSettings.ReadXml(reader);
                }

                var userNode = this.GetNode(SettingsNodePrinter3D, Shared.DriverSettingsType.User);
                if (this.HasChild(userNode))
                {
                    var reader = new XmlNodeReader(userNode.FirstChild);
                    reader.EnforceRead();
                    this.InstrumentSettings.Printer3DSettings.ReadXml(reader);
                }
            }
            catch (XmlException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
            catch (SerializationException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
        }

        internal void LoadMappingSettings(StatusManagerVM publisher)
        {
            try
            {
                // Same global-then-user order as the 3D printer settings, reading both sections
                // into one new object.
                InstrumentSettings.MappingSettings = new MappingSettingsV1();
                var globalNode = this.GetNode(SettingsNodeMapping, Shared.DriverSettingsType.Global);
                if (this.HasChild(globalNode))
                {
                    var reader = new XmlNodeReader(globalNode.FirstChild);
                    reader.EnforceRead();
                    this.InstrumentSettings.MappingSettings.ReadXml(reader);
                }

                var userNode = this.GetNode(SettingsNodeMapping, Shared.DriverSettingsType.User);
                if (this.HasChild(userNode))
                {
                    var reader = new XmlNodeReader(userNode.FirstChild);
                    reader.EnforceRead();
                    this.InstrumentSettings.MappingSettings.ReadXml(reader);
                }
            }
            catch (XmlException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
            catch (SerializationException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
        }

        internal void LoadLocationsInFileSystem(StatusManagerVM publisher)
        {
            try
            {
                // Global values are read first and user values override them; a failure keeps
                // whatever was read before it.
                InstrumentSettings.LocationsInFileSystemSettings = new LocationsInFileSystem();
                var globalNode = this.GetNode(SettingsNodeLocationsInFileSystem, Shared.DriverSettingsType.Global);
                if (this.HasChild(globalNode))
                {
                    var reader = new XmlNodeReader(globalNode.FirstChild);
                    reader.EnforceRead();
                    this.InstrumentSettings.LocationsInFileSystemSettings.ReadXml(reader);
                }

                var userNode = this.GetNode(SettingsNodeLocationsInFileSystem, Shared.DriverSettingsType.User);
                if (this.HasChild(userNode))
                {
                    var reader = new XmlNodeReader(userNode.FirstChild);
                    reader.EnforceRead();
                    this.InstrumentSettings.LocationsInFileSystemSettings.ReadXml(reader);
                }
            }
            catch (XmlException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
            catch (SerializationException ex)
            {
                this.LogAndDisplayError("System", ex, publisher);
            }
        }

        //
        // Plate Settings currently only have a user configuration and
        // and are populated from the user in the Tour Editor at runtime
        //
        internal void LoadPlateSettings(Action<string> errorReporter)
        {
            // Only the user document is read. If deserialization fails, the fresh default object
            // assigned above remains.
            this.PlateSettings = new PlateSettingsV1();

            var node = this.GetNode(SettingsNodePlates, Shared.DriverSettingsType.User);
            if (!this.HasChild(node))
            {
                return;
            }

            try
            {
                this.PlateSettings = PlateSettingsV1.Deserialize(node.FirstChild);
            }
            catch (XmlException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }
            catch (SerializationException ex)
            {
                logger.Warn("Error while processing configuration file", ex);
                errorReporter.Invoke(ex.ToString());
            }
        }

        /// <summary>
        /// The global and the user sections each have their own try block, so a broken global
        /// section does not stop the user section from applying on top. A SerializationException in
        /// the global part is only logged, not published.
        /// </summary>
        internal void LoadCantileverSettings(StatusManagerVM publisher)
        {
            this.CantileverSettings = new CantileverSettings();
            var globalNode = this.GetNode(SettingsNodeCantileverSettings, Shared.DriverSettingsType.Global);
            if (this.HasChild(globalNode))
            {
                try
                {
                    var reader = new XmlNodeReader(globalNode.FirstChild);
                    reader.EnforceRead();
                    this.CantileverSettings.ReadXml(reader);
                }
                catch (XmlException ex)
                {
                    LogAndDisplayError("System", ex, publisher);
                }
                catch (SerializationException ex)
                {
                    logger.Warn("Error while processing the global cantilever settings", ex);
                }
            }

            var userNode = this.GetNode(SettingsNodeCantileverSettings, Shared.DriverSettingsType.User);
            if (!this.HasChild(userNode))
            {
                return;
            }

            try
            {
                var reader = new XmlNodeReader(userNode.FirstChild);
                reader.EnforceRead();
                this.CantileverSettings.ReadXml(reader);
            }
            catch (XmlException ex)
            {
                LogAndDisplayError("System", ex, publisher);
            }
            catch (SerializationException ex)
            {
                LogAndDisplayError("System", ex, publisher);
            }
        }

        /// <summary>
        /// Reads the user section first and the global section second, so global values win here,
        /// the reverse of the printer, mapping and location sections. Both reads share one try
        /// block, so an error in the user part skips the global part.
        /// </summary>
        internal void LoadChamberSettings(StatusManagerVM publisher)
        {
            this.ChamberSettings = new ChamberSettings();

            try
            {
                var userNode = this.GetNode(SettingsNodeChamberSettings, Shared.DriverSettingsType.User);
                if (this.HasChild(userNode))
                {
                    var reader = new XmlNodeReader(userNode.FirstChild);
                    reader.EnforceRead();
                    this.ChamberSettings.ReadXml(reader);
                }

                var globalNode = this.GetNode(SettingsNodeChamberSettings, Shared.DriverSettingsType.Global);
                if (this.HasChild(globalNode))
                {
                    var reader = new XmlNodeReader(globalNode.FirstChild);
                    reader.EnforceRead();
                    this.ChamberSettings.ReadXml(reader);
                }
            }
            catch (XmlException ex)
            {
                LogAndDisplayError("System", ex, publisher);
            }
            catch (SerializationException ex)
            {
                LogAndDisplayError("System", ex, publisher);
            }
        }

        internal void LoadIontipFlowMonitoringSettings(StatusManagerVM publisher)
        {
            // Same user-then-global order as the chamber settings, with global values applied
            // last.
            this.IontipFlowMonitoringSettings = new IontipFlowMonitoringSettings();

            try
            {
                var userNode = this.GetNode(SettingsNodeIontipFlowMonitoring, Shared.DriverSettingsType.User);
                if (this.HasChild(userNode))
                {
                    var reader = new XmlNodeReader(userNode.FirstChild);
                    reader.EnforceRead();
                    this.IontipFlowMonitoringSettings.ReadXml(reader);
                }

                var globalNode = this.GetNode(SettingsNodeIontipFlowMonitoring, Shared.DriverSettingsType.Global);
                if (this.HasChild(globalNode))
                {
                    var reader = new XmlNodeReader(globalNode.FirstChild);
                    reader.EnforceRead();
                    this.IontipFlowMonitoringSettings.ReadXml(reader);
                }
            }
            catch (XmlException ex)
            {
                LogAndDisplayError("System", ex, publisher);
            }
            catch (SerializationException ex)
            {
                LogAndDisplayError("System", ex, publisher);
            }
        }

        /// <summary>
        /// Starts every matching driver apply at once and returns a task that completes when all
        /// have finished. Driver presets that no active settings accept are skipped, and an empty
        /// preset yields an already completed task.
        /// </summary>
        public Task BeginApplyPreset(Preset preset)
        {
            var tasks = GetApplyPresetTasks(preset);
            return Task.WhenAll(tasks);
        }

        public void ApplyPreset(Preset preset)
        {
            // Blocks the calling thread until every driver has finished; Task.Wait raises a fault
            // as an AggregateException.
            var task = this.BeginApplyPreset(preset);
            task.Wait();
            if (task.IsFaulted)
            {
                throw task.Exception;
            }
        }

        /// <summary>
        /// The global document is written before the user document, and both go through
        /// PersistSettings, which also refreshes the in-memory documents.
        /// </summary>
        internal void Persist()
        {
            // Global config is only written back if it did change, as this would cause
            // overhead when every single time when the application is shut down
            if (this.HasGlobalConfigChanged)
            {
                this.PersistSettings(Shared.DriverSettingsType.Global);
            }

            // Emit user settings always
            this.PersistSettings(Shared.DriverSettingsType.User);
        }

        #endregion


        #region [ Private methods ]

        /// <summary>
        /// Each driver preset goes only to the first settings whose CanApply accepts it, even if
        /// several would accept it. The list capacity is the number of driver presets, an upper
        /// bound on the task count.
        /// </summary>
        private List<Task> GetApplyPresetTasks(Preset preset)
        {
            var tasks = new List<Task>(preset.DriverPresets.Count);
            foreach (var driverPreset in preset.DriverPresets)
            {
                var settings = SettingsSupportingPresets.FirstOrDefault(s => s.CanApply(driverPreset));
                if (settings != null)
                {
                    tasks.Add(settings.BeginApply(driverPreset));
                }
            }

            return tasks;
        }


        /// <summary>
        /// The path "settings/" plus the name is relative to the document, so it finds the section
        /// directly under the root. It returns null when the section is absent and the first match
        /// when several exist.
        /// </summary>
        XmlNode GetNode(string nodeName, Shared.DriverSettingsType type)
        {
            switch (type)
            {
                case Shared.DriverSettingsType.Global:
                    return this.globalSettingsDoc.SelectSingleNode("settings/" + nodeName);
                case Shared.DriverSettingsType.User:
                    return this.userSettingsDoc.SelectSingleNode("settings/" + nodeName);
                default:
                    throw new ArgumentOutOfRangeException("type");
            }
        }

        private void InitSettingFiles()
        {
            // Compute path for user settings
            var applicationDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Telvanex", "CAPA");
            // CreateDirectory also creates the missing parent folders, so both levels under
            // application data are made at once.
            if (!Directory.Exists(applicationDataFolder))
            {
                Directory.CreateDirectory(applicationDataFolder);
            }

            this.userSettingsPath = Path.Combine(applicationDataFolder, "user_settings.xml");

            // if there is an old settings file in the users application data, but no user_settings.xml, move the old one to the new name
            if (!File.Exists(this.userSettingsPath) && File.Exists(Path.Combine(applicationDataFolder, "settings.xml")))
            {
                // A file that already has the new name is never overwritten; in that case the old
                // settings.xml stays where it is.
                File.Move(Path.Combine(applicationDataFolder, "settings.xml"), this.userSettingsPath);
            }

            // Compute path for globally administrated settings
            var commonAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telvanex", "CAPA");
            if (!Directory.Exists(commonAppDataFolder))
            {
                Directory.CreateDirectory(commonAppDataFolder);
            }

            this.globalSettingsPath = Path.Combine(commonAppDataFolder, "global_settings.xml");

            // if there is an old settings file in the Common Application Data (global settings), but no global_settings.xml, move the old one to the new name
            if (!File.Exists(this.globalSettingsPath) && File.Exists(Path.Combine(commonAppDataFolder, "settings.xml")))
            {
                File.Move(Path.Combine(commonAppDataFolder, "settings.xml"), this.globalSettingsPath);
            }

            // Derived from the global file's folder, so backups sit next to the global settings in
            // common application data.
            this.DestinationBackupFolderPath = Path.Combine(Path.GetDirectoryName(this.globalSettingsPath), "SettingsBackups");
        }

        private void InitSettingDocuments()
        {
            // Uses the paths from InitSettingFiles, so that method must run first.
            this.userSettingsDoc = LoadOrInitSettingsFile(this.userSettingsPath);
            this.globalSettingsDoc = LoadOrInitSettingsFile(this.globalSettingsPath);
        }

        /// <summary>
        /// A missing file and a file that fails to parse both give a document with just an empty
        /// "settings" root, so every section then loads as defaults. Only XmlException is caught
        /// here; file access errors propagate.
        /// </summary>
        private XmlDocument LoadOrInitSettingsFile(string path)
        {
            var doc = new XmlDocument();

            try
            {
                if (File.Exists(path))
                {
                    doc.Load(path);
                }
            }
            catch (XmlException ex)
            {
                logger.Warn("Error while loading the configuration file in " + path + ". Resetting...", ex);
            }

            XmlNode oldSettings = doc.SelectSingleNode("settings");

            // A document whose root is not "settings" is cleared and replaced, so its content is
            // lost from memory and overwritten by the next persist of that document.
            if (oldSettings == null)
            {
                doc.RemoveAll();
                oldSettings = doc.CreateElement("settings");
                doc.AppendChild(oldSettings);
            }

            return doc;
        }

        /// <summary>
        /// True if any section reports a global change; a section that is still null counts as
        /// unchanged. If only the chamber settings changed, this returns true and the whole global
        /// document is rewritten.
        /// </summary>
        bool HasGlobalConfigChanged
        {
            get
            {
                var vm = this.InstrumentSettings;
                var microscopeChanged = vm.MicroscopeSettings != null && vm.MicroscopeSettings.GlobalConfigChanged;
                var cameraChanged = vm.CameraSettings != null && vm.CameraSettings.GlobalConfigChanged;
                var pipelineChanged = vm.VideoPipelineSettings != null && vm.VideoPipelineSettings.GlobalConfigChanged;
                var sysChanged = this.SystemSettings.GlobalConfigChanged;
                var botChanged = vm.BotSettings != null && vm.BotSettings.GlobalConfigChanged;
                var printer3DChanged = vm.Printer3DSettings != null && vm.Printer3DSettings.GlobalConfigChanged;
                var mappingChanged = vm.MappingSettings != null && vm.MappingSettings.GlobalConfigChanged;
                var layoutChanged = vm.LayoutSettings != null && vm.LayoutSettings.GlobalConfigChanged;
                var platesChanged = this.PlateSettings != null && this.PlateSettings.GlobalConfigChanged;
                var pressureControllerChanged = vm.PressureControllerSettings != null && vm.PressureControllerSettings.GlobalConfigChanged;
                var locationsInFileSystemSettingsChanged = vm.LocationsInFileSystemSettings != null && vm.LocationsInFileSystemSettings.GlobalConfigChanged;
                var chamberChanged = this.ChamberSettings != null && this.ChamberSettings.GlobalConfigChanged;
                var cantileverChanged = this.CantileverSettings != null && this.CantileverSettings.GlobalConfigChanged;
                var iontipFlowMonitoringChanged = this.IontipFlowMonitoringSettings != null && this.IontipFlowMonitoringSettings.GlobalConfigChanged;
                return microscopeChanged || cameraChanged || pipelineChanged || sysChanged || botChanged || printer3DChanged || mappingChanged || layoutChanged || platesChanged || pressureControllerChanged || locationsInFileSystemSettingsChanged || chamberChanged || cantileverChanged || iontipFlowMonitoringChanged;
            }
        }

        /// <summary>
        /// Persists settings based on given type.
        /// </summary>
        /// <param name="type">Indicates whether the global or user settings shall be persisted.</param>
        internal void PersistSettings(Shared.DriverSettingsType type)
        {
            if (this.InstrumentSettings == null)
            {
                return;
            }

            // Remember (workaround?)
            var orgCultureInfo = Thread.CurrentThread.CurrentCulture;
            // Makes any culture-sensitive formatting inside the WriteXml calls produce the same
            // text on every machine; the finally block restores the thread's culture even if
            // writing throws.
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;

            try
            {
                XmlDocument doc;
                string path;
                switch (type)
                {
                    case Shared.DriverSettingsType.Global:
                        doc = this.globalSettingsDoc;
                        path = this.globalSettingsPath;
                        break;
                    case Shared.DriverSettingsType.User:
                        doc = this.userSettingsDoc;
                        path = this.userSettingsPath;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("type");
                }

                // Persist configuration of multiple microscopes to XML
                this.PersistSetting(SettingsNodeSystem, this.SystemSettings, type, doc);                
                // The microscope section goes through its own method, which passes the stored
                // section node to the multi-microscope writer.
                this.PersistMicroscipeSetting(SettingsNodeMicroscope, this.InstrumentSettings.MicroscopeSettings, type, doc);
                this.PersistSetting(SettingsNodeBot, this.InstrumentSettings.BotSettings, type, doc);
                this.PersistSetting(SettingsNodePrinter3D, this.InstrumentSettings.Printer3DSettings, type, doc);
                this.PersistSetting(SettingsNodeMapping, this.InstrumentSettings.MappingSettings, type, doc);
                this.PersistSetting(SettingsNodePipeline, this.InstrumentSettings.VideoPipelineSettings, type, doc);
                this.PersistSetting(SettingsNodeLayout, this.InstrumentSettings.LayoutSettings, type, doc);
                this.PersistSetting(SettingsNodePlates, this.PlateSettings, type, doc);
                this.PersistSetting(SettingsNodePressureController, this.InstrumentSettings.PressureControllerSettings, type, doc);
                this.PersistSetting(SettingsNodeCantileverSettings, this.CantileverSettings, type, doc);
                this.PersistSetting(SettingsNodeChamberSettings, this.ChamberSettings, type, doc);
                this.PersistSetting(SettingsNodeIontipFlowMonitoring, this.IontipFlowMonitoringSettings, type, doc);
                this.PersistSetting(SettingsNodeLocationsInFileSystem, this.InstrumentSettings.LocationsInFileSystemSettings, type, doc);

                // Presets are written into whichever document is being persisted, though
                // LoadPresets reads them only from the user document.
                this.PersistPresets(doc);

                // Persist XML to disk
                using (var xw = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
                {
                    doc.WriteTo(xw);
                }
            }
            finally
            {
                // Restore
                Thread.CurrentThread.CurrentCulture = orgCultureInfo;
            }
        }

        /// <summary>
        /// Casts to MultiMicroscopeSettings and passes the existing section node to
        /// WriteMicroscopeXml, so the writer can see the stored content before InnerXml replaces it
        /// with the new output. When settings is null, the section is left untouched.
        /// </summary>
        private void PersistMicroscipeSetting(string nodeName, IDriverSettings settings, Shared.DriverSettingsType type, XmlDocument storage)
        {
            var multiSettings = settings as MultiMicroscopeSettings;
            var mainNode = storage.SelectSingleNode("settings");
            var node = mainNode.SelectSingleNode(nodeName);

            if (node == null && settings != null)
            {
                node = storage.CreateElement(nodeName);
                mainNode.AppendChild(node);
            }

            if (settings != null)
            {
                var sb = new StringBuilder(TargetBufferSize);
                using (XmlWriter xw = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                {
                    multiSettings.WriteMicroscopeXml(xw, type, node);
                }
                node.InnerXml = sb.ToString();
            }
        }

        /// <summary>
        /// Finds or creates the section under the root and replaces its contents with the
        /// serializer's output. Fragment conformance lets WriteXml emit more than one top-level
        /// node. When settings is null, an existing section is kept unchanged and no new one is
        /// created.
        /// </summary>
        private void PersistSetting(string nodeName, IDriverSettings settings, Shared.DriverSettingsType type, XmlDocument storage)
        {
            var mainNode = storage.SelectSingleNode("settings");
            var node = mainNode.SelectSingleNode(nodeName);

            if (node == null && settings != null)
            {
                node = storage.CreateElement(nodeName);
                mainNode.AppendChild(node);
            }

            if (settings != null)
            {
                var sb = new StringBuilder(TargetBufferSize);
                using (XmlWriter xw = XmlWriter.Create(sb, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                {
                    settings.WriteXml(xw, type);
                }
                node.InnerXml = sb.ToString();
            }
        }

        /// <summary>
        /// Clears the presets section, or creates it, and serializes each loaded preset into it in
        /// list order. If the presets were never loaded, the stored section is left as it was read.
        /// </summary>
        private void PersistPresets(XmlDocument doc)
        {
            if (this.presets == null)
            {
                return;
            }

            var mainNode = doc.SelectSingleNode("settings");
            var node = mainNode.SelectSingleNode(SettingsNodePresets);

            if (node == null)
            {
                node = doc.CreateElement(SettingsNodePresets);
                mainNode.AppendChild(node);
            }
            else
            {
                node.RemoveAll();
            }

            for (int i = 0; i < presets.Count; i++)
            {
                presets[i].Serialize(doc, node);
            }
        }

        /// <summary>
        /// Only the global type is handled; a user type does nothing. The copy is taken from the
        /// file on disk, so in-memory changes not yet persisted are not in it, and a backup with
        /// the same name is overwritten.
        /// </summary>
        public void BackupSettingsFile(string newFileName, Shared.DriverSettingsType type)
        {
            if(type == Shared.DriverSettingsType.Global)
            {
                var srcFilePath = this.globalSettingsPath;
                if(!Directory.Exists(this.DestinationBackupFolderPath))
                {
                    Directory.CreateDirectory(this.DestinationBackupFolderPath);
                }
                var backUpFilePath = Path.Combine(this.DestinationBackupFolderPath, newFileName);

                File.Copy(srcFilePath, backUpFilePath, true);
            }
        }

        /// <summary>
        /// True only when the node exists and has at least one child, which the Load methods then
        /// read as FirstChild.
        /// </summary>
        private bool HasChild(XmlNode node)
        {
            return node?.FirstChild != null;
        }

        /// <summary>
        /// The device label is used only for the published status message; the log entry carries
        /// the exception.
        /// </summary>
        void LogAndDisplayError(string device, Exception ex, StatusManagerVM publisher)
        {
            this.logger.Warn("Error while processing configuration file", ex);
            StatusMessage message = StatusError.ConfigurationError(device, ex);
            publisher.AddMessage(message);
        }

        #endregion

        /// <summary>
        /// LoadDeviceSettings maps each value to its section name.
        /// </summary>
        internal enum DeviceTypes
        {
            Microscope,
            XYStage,
            Bot,
            PressureController
        }
    }
}
