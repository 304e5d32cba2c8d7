/*
 * Saves a batch of print jobs and surface-mapping results for one substrate under a
 * SubstrateStoring folder in the user profile, and rebuilds them from there. Each job gets a copy
 * of its source file (.json for parameter and action jobs, .csv otherwise) plus an .xml descriptor
 * in the substrate's folder. Mapping results go to .xml files in that folder's MapFiles subfolder.
 * StoreBatchItems, StoreMappingItems and StoreMappingResult delete every other substrate folder,
 * so the folder left behind is the one restore finds. The static substrate name is shared by all
 * instances and selects the target folder; RestoreBatchItems sets it from the folder it finds,
 * which is why RestoreStoredItems restores jobs before mapping results.
 */
using Telvanex.Actions.Print3D;
using Telvanex.Actions.Print3D.Logging;
using Telvanex.Classes;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Worktable;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Telvanex.Classes;

public class StoringAndRestoringData
{

    /// <summary>
    /// Root storage folder, always ending in a backslash, so the paths below are built by appending
    /// a substrate name directly.
    /// </summary>
    private string FolderPath;
    private readonly ILog logger;
    /// <summary>
    /// Backing field for SubstrateName. It is static, so every instance reads and writes the same
    /// substrate folder name. StoreItemIntoSubstrate uses this field directly; the other methods go
    /// through the property.
    /// </summary>
    private static string substrateName;
    public static string activeSubstrateName;
    public static string SubstrateName { get => substrateName; set => substrateName = value; }
    /// <summary>
    /// Invoked by RestoreMappingItems with the filled MappingResults list once every mapping file
    /// has been read. It is not invoked when the MapFiles folder is missing or empty.
    /// </summary>
    public System.Action<IList<MapResult>> MappingResultsRefill;
    /// <summary>
    /// When set, RestoreBatchItems restores only from the folder named by FixedSubstrateName
    /// instead of the first folder found under the root.
    /// </summary>
    public bool UseFixedSubstrate;
    /// <summary>
    /// Subfolder inside a substrate folder that holds the mapping result files. It sits below the
    /// job files, so GetFiles on the substrate folder does not list it.
    /// </summary>
    private string MappingFolderName = "MapFiles";

    public static string ActiveSubstrateName { get => activeSubstrateName; set => activeSubstrateName = value; }
    public bool ShouldSubstrateBeStored = true;
    public bool ShouldSubstrateBeRestored = true;
    /// <summary>
    /// Filled by RestoreMappingItems, which clears it at the start of every call, so its contents
    /// never build up across restores.
    /// </summary>
    public IList<MapResult> MappingResults = new List<MapResult>();
    public string FixedSubstrateName = "";

    public StoringAndRestoringData()
    {
        string UserPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
        // Creating the root here lets GetDirectories and the storing methods rely on it existing.
        FolderPath = UserPath + "\\SubstrateStoring\\";
        if (!Directory.Exists(FolderPath))
        {
            Directory.CreateDirectory(FolderPath);
        }
        logger = LogFactory.GetLogger(typeof(StoringAndRestoringBatchItem));
    }

    /// <summary>
    /// Subscribed to SubstrateNameChanged in RestoreBatchItems. It keeps the shared static name in
    /// step, so later store and restore calls use the new folder.
    /// </summary>
    void UpdateSubstrateName(string value)
    {
        SubstrateName = value;
    }
    /// <summary>
    /// Writes one mapping result to &lt;root&gt;\&lt;substrate&gt;\MapFiles\&lt;fileName&gt;.xml
    /// and overwrites any existing file of that name. Both orientation sections receive the same
    /// two start positions, converted to micrometres; only their surface lists differ. Only
    /// IOException is caught and logged, and any other exception reaches the caller.
    /// </summary>
    public void StoreMappingResult(string fileName, IList<MoveInstruction> MappingResultListHorizontal, IList<MoveInstruction> MappingResultListVertical, Vector2D startPointOfMapSubstrateCoords, Vector2D startPositionDuringLatestPerformedMapStageCorrds)
    {
        try
        {
            DirectoryInfo directory = new DirectoryInfo(FolderPath);
            // Depends on SubstrateName having been set, because it is used verbatim as a folder
            // name.
            string SubstratePath = FolderPath + SubstrateName + "\\" + MappingFolderName;
            {
                if (!Directory.Exists(SubstratePath))
                {
                    Directory.CreateDirectory(SubstratePath);
                }
            }
            string xmlFile = SubstratePath + "\\" + fileName + ".xml";
            // A single Root element is written, which is the shape XmlDocument.Load and
            // SelectSingleNode("Root") in RestoreMappingItems expect.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                ConformanceLevel = System.Xml.ConformanceLevel.Fragment,
                Indent = true,
            };
            using (XmlWriter parentWriter = XmlWriter.Create(xmlFile, settings))
            {
                parentWriter.WriteStartElement("Root");

                parentWriter.WriteStartElement("HorizontalMappingResult");
                parentWriter.WriteElementString("Orientation", Orientation.Horizontal.ToString());
                parentWriter.WriteStartElement("TargetPosition");
                parentWriter.WriteAttributeString("StartX", startPointOfMapSubstrateCoords.X.ToMicrometer().ToString());
                parentWriter.WriteAttributeString("StartY", startPointOfMapSubstrateCoords.Y.ToMicrometer().ToString());
                // Writing a blank text value gives the element content, so it is emitted with a
                // separate end tag rather than as an empty element.
                parentWriter.WriteValue(" ");
                parentWriter.WriteEndElement();

                parentWriter.WriteStartElement("LatestMappingPositionInStageCoordinates");
                parentWriter.WriteAttributeString("StartX", startPositionDuringLatestPerformedMapStageCorrds.X.ToMicrometer().ToString());
                parentWriter.WriteAttributeString("StartY", startPositionDuringLatestPerformedMapStageCorrds.Y.ToMicrometer().ToString());
                parentWriter.WriteValue(" ");
                parentWriter.WriteEndElement();
                if (MappingResultListHorizontal.Count > 0)
                {
                    foreach (var item in MappingResultListHorizontal)
                    {
                        // Writes one DetectedSurface per move instruction, in list order, with X,
                        // Y and Z from their own ToString. Unlike the start positions, these
                        // values get no micrometre conversion here.
                        parentWriter.WriteStartElement("DetectedSurface");
                        parentWriter.WriteAttributeString("X", item.X.ToString());
                        parentWriter.WriteAttributeString("Y", item.Y.ToString());
                        parentWriter.WriteAttributeString("Z", item.Z.ToString());
                        parentWriter.WriteValue(" ");
                        parentWriter.WriteEndElement();

                    }
                }
                parentWriter.WriteEndElement();

                parentWriter.WriteStartElement("VerticalMappingResult");
                parentWriter.WriteElementString("Orientation", Orientation.Vertical.ToString());
                parentWriter.WriteStartElement("TargetPosition");
                parentWriter.WriteAttributeString("StartX", startPointOfMapSubstrateCoords.X.ToMicrometer().ToString());
                parentWriter.WriteAttributeString("StartY", startPointOfMapSubstrateCoords.Y.ToMicrometer().ToString());
                parentWriter.WriteValue(" ");
                parentWriter.WriteEndElement();

                parentWriter.WriteStartElement("LatestMappingPositionInStageCoordinates");
                parentWriter.WriteAttributeString("StartX", startPositionDuringLatestPerformedMapStageCorrds.X.ToMicrometer().ToString());
                parentWriter.WriteAttributeString("StartY", startPositionDuringLatestPerformedMapStageCorrds.Y.ToMicrometer().ToString());
                parentWriter.WriteValue(" ");
                parentWriter.WriteEndElement();
                if (MappingResultListVertical.Count > 0)
                {
                    foreach (var item in MappingResultListVertical)
                    {
                        parentWriter.WriteStartElement("DetectedSurface");
                        parentWriter.WriteAttributeString("X", item.X.ToString());
                        parentWriter.WriteAttributeString("Y", item.Y.ToString());
                        parentWriter.WriteAttributeString("Z", item.Z.ToString());
                        parentWriter.WriteValue(" ");
                        parentWriter.WriteEndElement();

                    }
                }
                parentWriter.WriteEndElement();

                parentWriter.WriteEndElement();
            }
            // After the file is closed, every sibling substrate folder except the current one is
            // deleted recursively, so only this substrate's data is left under the root. This step
            // is skipped when writing threw an IOException.
            foreach (DirectoryInfo dir in directory.GetDirectories())
            {

                if (dir.Name != SubstrateName)
                {
                    dir.Delete(true);
                }
            }
        }
        catch (IOException e)
        {
            logger.Error("The Mapping result for (" + fileName + ")  was not stored !", e);
        }
    }
    /// <summary>
    /// Saves one batch item as a copied source file plus a same-named .xml descriptor in the
    /// current substrate folder. Items are keyed by Job.Name, so two jobs with the same name
    /// overwrite each other. The folder must already exist, and StoreBatchItems creates it. A
    /// missing folder surfaces as DirectoryNotFoundException, which is an IOException and is only
    /// logged.
    /// </summary>
    public void StoreItemIntoSubstrate(BatchItem<PrintJobBase> batchItem)
    {
        logger.Info("Storing a batch item");
        string xmlFile = $"{FolderPath}{substrateName}\\{batchItem.Job.Name}.xml";
        // Parameter and action jobs are treated as BaseParameterPrintJob, with a .json copy and a
        // short descriptor. Every other initial state is treated as a PrintJob, with a .csv copy
        // and the full set of settings.
        if (batchItem.InitialState == BatchItem<PrintJobBase>.States.ParameterJob || batchItem.InitialState == BatchItem<PrintJobBase>.States.ActionJob)
        {
            string sourceFile = $"{FolderPath}{substrateName}\\{batchItem.Job.Name}.json";
            BaseParameterPrintJob pjb = batchItem.Job as BaseParameterPrintJob;
            try
            {
                // A reloaded item skips the copy. Otherwise the copy overwrites any older file of
                // that name. StoredLocation is then pointed at the copy, and
                // RemoveStoredBatchItems derives its delete paths from it.
                if (!batchItem.WasFileReloaded) File.Copy(pjb.SourceFile, sourceFile, true);
                pjb.StoredLocation = sourceFile;
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    ConformanceLevel = System.Xml.ConformanceLevel.Fragment,
                    Indent = true,
                };

                using (XmlWriter writer = XmlWriter.Create(xmlFile, settings))
                {
                    writer.WriteStartElement("Root");

                    writer.WriteStartElement("Parameters");
                    writer.WriteElementString("SourceFile", sourceFile);
                    // When there is no exception, a single space is written as the element text.
                    writer.WriteElementString("Exception", batchItem.Exception != null ? batchItem.Exception?.Message : " ");
                    writer.WriteElementString("State", batchItem.State.ToString());
                    writer.WriteElementString("InitialState", batchItem.InitialState.ToString());
                    writer.WriteElementString("VersionNumber", pjb.VersionNumber.ToString());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }
            catch (IOException e)
            {
                logger.Error("The batch item (" + pjb.Name + ")  was not stored !", e);
            }
        }
        else
        {
            string sourceFile = $"{FolderPath}{substrateName}\\{batchItem.Job.Name}.csv";
            PrintJob pj = batchItem.Job as PrintJob;
            try
            {
                if (!batchItem.WasFileReloaded) File.Copy(pj.SourceFile, sourceFile, true);
                pj.StoredLocation = sourceFile;
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    ConformanceLevel = System.Xml.ConformanceLevel.Fragment,
                    Indent = true,
                };

                using (XmlWriter writer = XmlWriter.Create(xmlFile, settings))
                {
                    writer.WriteStartElement("Root");

                    writer.WriteStartElement("Parameters");
                    writer.WriteElementString("SourceFile", sourceFile);
                    writer.WriteElementString("Exception", batchItem.Exception != null ? " " + batchItem.Exception?.Message : " ");
                    writer.WriteElementString("State", batchItem.State.ToString());
                    writer.WriteElementString("InitialState", batchItem.InitialState.ToString());
                    // RestoreBatchItems parses this descriptor back through ReadXmlParameters, so
                    // these element names make up the stored file format. Changing one changes
                    // what is written for every later restore.
                    writer.WriteElementString("ApproachDetectionThreshold", pj.ApproachDetectionThreshold.ToUnitString());
                    writer.WriteElementString("InitialApproachSpeed", pj.InitialApproachSpeed.ToUnitString());
                    writer.WriteElementString("InitialRetractDistance", pj.InitialRetractDistance.ToUnitString());
                    writer.WriteElementString("PrintRetractDistance", pj.PrintRetractDistance.ToUnitString());
                    writer.WriteElementString("SafetyRetractDistance", pj.SafetyRetractDistance.ToUnitString());
                    writer.WriteElementString("DetectionWindowStandard", pj.DetectionWindowStandard.ToString());
                    writer.WriteElementString("DetectionWindowStandardIdle", pj.DetectionWindowStandardIdle.ToString());
                    writer.WriteElementString("DetectedZHeightAfterApproach", pj.DetectedZHeightAfterApproach.ToUnitString());
                    writer.WriteElementString("VoxelRetractHeight", pj.VoxelRetractHeight.ToUnitString());
                    writer.WriteElementString("ThresholdStandard", pj.ThresholdStandard.ToUnitString());
                    writer.WriteElementString("ThresholdStandardIdle", pj.ThresholdStandardIdle.ToUnitString());
                    writer.WriteElementString("ThresholdSensitive", pj.ThresholdSensitive.ToUnitString());
                    writer.WriteElementString("ThresholdSensitiveMax", pj.ThresholdSensitiveMax.ToUnitString());
                    writer.WriteElementString("ThresholdSensitiveMin", pj.ThresholdSensitiveMin.ToUnitString());
                    writer.WriteElementString("TriggerEstimate", pj.TriggerEstimate.ToString());
                    writer.WriteElementString("MuteAfterStageMotion", pj.MuteAfterStageMotion.ToString());
                    writer.WriteElementString("ProcessedMaxX", pj.ProcessedFileInfo.ProcessedMaxX.ToUnitString());
                    writer.WriteElementString("ProcessedMinX", pj.ProcessedFileInfo.ProcessedMinX.ToUnitString());
                    writer.WriteElementString("ProcessedMaxY", pj.ProcessedFileInfo.ProcessedMaxY.ToUnitString());
                    writer.WriteElementString("ProcessedMinY", pj.ProcessedFileInfo.ProcessedMinY.ToUnitString());
                    writer.WriteElementString("ProcessedHighestRelativeZ", pj.ProcessedFileInfo.ProcessedHighestRelativeZ.ToUnitString());
                    writer.WriteElementString("WasAtLeastPartOfTheJobProcessed", pj.ProcessedFileInfo.wasAtLeastPartOfTheJobProcessed.ToString());
                    writer.WriteElementString("TranslationX", pj.Translation.X.ToUnitString());
                    writer.WriteElementString("TranslationY", pj.Translation.Y.ToUnitString());
                    // Rotation is written explicitly in degrees; the lengths and speeds use their
                    // default unit string.
                    writer.WriteElementString("RotationAngleDegrees", pj.RotationAngle.ToUnitString(Telvanex.Shared.Units.Angle.AngleUnits.Degree));
                    writer.WriteElementString("RotationCenterX", pj.RotationCenter.ToVector2D().X.ToUnitString());
                    writer.WriteElementString("RotationCenterY", pj.RotationCenter.ToVector2D().Y.ToUnitString());
                    writer.WriteEndElement();
                    writer.WriteStartElement("ProcessedVoxelsDetections");
                    // Detection states are written in instruction order, up to and including the
                    // first VoxelWasNotDetectedYet. Example: detected, detected, not yet, not yet
                    // writes three entries. On restore these states are handed to
                    // ModifyInstructions.
                    foreach (MoveInstruction mi in pj.GetMoveInstructions())
                    {
                        writer.WriteElementString("VoxelsDetection", mi.HowWasTheVoxelDetected.ToString());
                        if (mi.HowWasTheVoxelDetected == VoxelDetection.VoxelWasNotDetectedYet) break;
                    }
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
            }
            catch (IOException e)
            {
                logger.Error("The batch item (" + pj.Name + ")  was not stored !", e);
            }
        }
    }
    /// <summary>
    /// Creates the substrate folder if needed, stores each item, and then recursively deletes every
    /// other folder under the root, so after the call the root holds only the current substrate. An
    /// empty list still runs the cleanup. Exceptions from deleting folders are not caught here.
    /// </summary>
    public void StoreBatchItems(IList<BatchItem<PrintJobBase>> BatchItems)
    {
        logger.Info("We are tryin to store the batch items");
        DirectoryInfo directory = new DirectoryInfo(FolderPath);
        if (!Directory.Exists(FolderPath + SubstrateName))
        {
            Directory.CreateDirectory(FolderPath + SubstrateName);
        }
        foreach (var item in BatchItems)
        {
            StoreItemIntoSubstrate(item);
        }
        foreach (DirectoryInfo dir in directory.GetDirectories())
        {

            if (dir.Name != SubstrateName)
            {
                dir.Delete(true);
            }
        }
    }
    /// <summary>
    /// Runs the same steps as StoreBatchItems on batch items. Mapping results themselves are
    /// written by StoreMappingResult.
    /// </summary>
    public void StoreMappingItems(IList<BatchItem<PrintJobBase>> BatchItems)
    {
        logger.Info("We are tryin to store the batch items");
        DirectoryInfo directory = new DirectoryInfo(FolderPath);
        if (!Directory.Exists(FolderPath + SubstrateName))
        {
            Directory.CreateDirectory(FolderPath + SubstrateName);
        }
        foreach (var item in BatchItems)
        {
            StoreItemIntoSubstrate(item);
        }
        foreach (DirectoryInfo dir in directory.GetDirectories())
        {

            if (dir.Name != SubstrateName)
            {
                dir.Delete(true);
            }
        }
    }
    /// <summary>
    /// Deletes each item's stored copy and its descriptor. The descriptor path is the copy path
    /// with its extension replaced by .xml, e.g. ...\Sub\job1.csv gives ...\Sub\job1.xml.
    /// StoredLocation must be set, as StoreItemIntoSubstrate and RestoreBatchItems do.
    /// </summary>
    public void RemoveStoredBatchItems(IList<BatchItem<PrintJobBase>> BatchItems)
    {
        foreach (var item in BatchItems)
        {
            var xmlFile = Path.Combine(Path.GetDirectoryName(item.Job.StoredLocation), Path.GetFileNameWithoutExtension(item.Job.StoredLocation)) + ".xml";
            File.Delete(item.Job.StoredLocation);
            File.Delete(xmlFile);
        }
    }
    /// <summary>
    /// Returns the name of the first folder GetDirectories lists under the root. It returns an
    /// empty string when there is no folder, or when that folder holds no files directly. Only
    /// top-level files count, so a folder containing nothing but MapFiles also yields an empty
    /// string.
    /// </summary>
    public string GetNameOfStoredSubstrate()
    {
        DirectoryInfo directory = new DirectoryInfo(FolderPath);

        DirectoryInfo[] subDirectories = directory.GetDirectories();
        if (subDirectories.Length == 0) return "";
        FileInfo[] filesInNewestDirectory = subDirectories[0].GetFiles();
        if (filesInNewestDirectory.Length == 0) return "";
        return subDirectories[0].Name;
    }

    /// <summary>
    /// Restores jobs before mapping results because RestoreBatchItems sets SubstrateName from the
    /// folder it finds, and RestoreMappingItems builds its path from that name. OnItemsRestored is
    /// raised only after both have finished.
    /// </summary>
    public void RestoreStoredItems(IList<BatchItem<PrintJobBase>> processedBatchItems,
                                        Telvanex.Worktable.Worktable worktable, string printDataExportDirectory,
                                        Printer3DSettingsV1 printer3DSettings, SubstrateNameClass substrateNameClass,
                                        SubstrateNameClass.SubstrateState stateOfSubstrate = SubstrateNameClass.SubstrateState.Unconfirmed)
    {
        RestoreBatchItems(processedBatchItems, worktable, printDataExportDirectory,
                                        printer3DSettings, substrateNameClass, stateOfSubstrate);
        RestoreMappingItems(printDataExportDirectory);
        substrateNameClass.OnItemsRestored();
    }
    /// <summary>
    /// Rebuilds MappingResults from each .xml file in the current substrate's MapFiles folder and
    /// ignores other files. The list is cleared first, so when the folder is missing or empty the
    /// method returns with an empty list and without invoking MappingResultsRefill.
    /// </summary>
    public void RestoreMappingItems(string printDataExportDirectory)
    {
        MappingResults?.Clear();

        string SubstratePath = FolderPath + SubstrateName + "\\" + MappingFolderName;
        if (!Directory.Exists(SubstratePath))
        {
            return;
        }

        DirectoryInfo properFiles = new DirectoryInfo(SubstratePath);

        StoringBatchItems storedJobs = new StoringBatchItems();
        FileInfo[] filesInDirectory = properFiles.GetFiles();
        if (filesInDirectory.Length == 0)
        {
            return;
        }
        foreach (FileInfo file in filesInDirectory)
        {
            try
            {
                MapResult mapResult = new MapResult();
                if (file.Extension == ".xml")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file.FullName);
                    // Strips the four characters of ".xml", e.g. Map1.xml becomes Map1.
                    mapResult.NameOfMapFile = file.Name.Substring(0, file.Name.Length - 4);
                    var root = doc.SelectSingleNode("Root");
                    // The vertical section is read before the horizontal one, both into the same
                    // MapResult, and a missing section is skipped. The result is added only after
                    // both reads succeed, so a file that throws is logged and left out while the
                    // others still load.
                    var verticalMapResult = root.SelectSingleNode("VerticalMappingResult");
                    if (verticalMapResult != null)
                    {
                        _ = new StoringAndRestoringBatchItem();
                        var nodeReaderVertical = new XmlNodeReader(verticalMapResult);
                        nodeReaderVertical.EnforceRead();
                        storedJobs.ReadXmlMappingResult(nodeReaderVertical, "VerticalMappingResult", mapResult);
                    }
                    var horizontalMapResult = root.SelectSingleNode("HorizontalMappingResult");
                    if (horizontalMapResult != null)
                    {
                        var nodeReaderHorizontal = new XmlNodeReader(horizontalMapResult);
                        nodeReaderHorizontal.EnforceRead();
                        storedJobs.ReadXmlMappingResult(nodeReaderHorizontal, "HorizontalMappingResult", mapResult);
                    }
                    MappingResults.Add(mapResult);
                }
            }
            catch (Exception e)
            {
                logger.Error($"The batch item stored in {file.FullName} was not restored ! : {e}");
            }
        }
        // Hands the whole rebuilt list to the subscriber in a single call.
        MappingResultsRefill?.Invoke(MappingResults);
    }
    /// <summary>
    /// Picks a substrate folder, records its name on substrateNameClass and in the shared
    /// SubstrateName, and rebuilds one batch item per .xml descriptor in that folder. The substrate
    /// details are set whenever a folder is found, even an empty one. When no folder is found, only
    /// the event subscription changes.
    /// </summary>
    public void RestoreBatchItems(IList<BatchItem<PrintJobBase>> processedBatchItems,
                                        Telvanex.Worktable.Worktable worktable, string printDataExportDirectory,
                                        Printer3DSettingsV1 printer3DSettings, SubstrateNameClass substrateNameClass,
                                        SubstrateNameClass.SubstrateState stateOfSubstrate = SubstrateNameClass.SubstrateState.Unconfirmed)
    {
        // The handler is added on every call, so after several restores one name change runs it
        // several times, each time setting the same value.
        SubstrateNameClass.SubstrateNameChanged += UpdateSubstrateName;
        DirectoryInfo directory = new DirectoryInfo(FolderPath);
        DirectoryInfo[] subDirectories = directory.GetDirectories();
        if (UseFixedSubstrate)
        {
            DirectoryInfo fixedDir = new DirectoryInfo(Path.Combine(FolderPath, FixedSubstrateName));
            // If the fixed folder does not exist, the empty array means nothing is restored; there
            // is no fallback to another folder.
            subDirectories = fixedDir.Exists ? [fixedDir] : [];
        }

        if (subDirectories.Length != 0)
        {
            // Only the first folder is used, in the order GetDirectories returns them. The store
            // methods delete all other folders, so after a store call there is just one.
            DirectoryInfo properFiles = subDirectories[0];
            StoringBatchItems storedJobs = new StoringBatchItems();
            FileInfo[] filesInDirectory = properFiles.GetFiles();
            // The folder name is applied to the name holder, the shared static name and
            // PreviousSubstrate alike. Restoring an older substrate is then switched off, and the
            // state passed in (Unconfirmed by default) is applied.
            substrateNameClass.SubstrateName = subDirectories[0].Name;
            SubstrateName = substrateNameClass.SubstrateName;
            substrateNameClass.PreviousSubstrate = substrateNameClass.SubstrateName;
            substrateNameClass.IsRestoringOldSubstrateEnabled = false;
            substrateNameClass.StateOfSubstrate = stateOfSubstrate;
            if (filesInDirectory.Length != 0)
            {
                foreach (FileInfo file in filesInDirectory)
                {
                    try
                    {
                        // The copied .json and .csv files share this folder but are skipped here;
                        // only the descriptors drive the restore.
                        if (file.Extension == ".xml")
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.Load(file.FullName);
                            var root = doc.SelectSingleNode("Root");
                            var parameters = root.SelectSingleNode("Parameters");
                            var storingBatchItem = new StoringAndRestoringBatchItem();
                            var nodeReader = new XmlNodeReader(parameters);
                            nodeReader.EnforceRead();
                            storedJobs.ReadXmlParameters(nodeReader, ref storingBatchItem);
                            // Only print-job descriptors carry a ProcessedVoxelsDetections
                            // section, so that section is read just for them.
                            if (storingBatchItem.InitialState != BatchItem<PrintJobBase>.States.ParameterJob &&
                                storingBatchItem.InitialState != BatchItem<PrintJobBase>.States.ActionJob)
                            {
                                nodeReader = new XmlNodeReader(root.SelectSingleNode("ProcessedVoxelsDetections"));
                                nodeReader.EnforceRead();
                                storedJobs.ReadVoxelsFromXml(nodeReader, ref storingBatchItem);
                            }
                            
                            if (storingBatchItem.InitialState == BatchItem<PrintJobBase>.States.ActionJob)
                            {
                                // The job is rebuilt from the stored copy, not the original
                                // source. It keeps that copy as its StoredLocation, so it can
                                // later be removed or stored again.
                                ActionPrintJob pj = new ActionPrintJob(storingBatchItem.SourceFile, printDataExportDirectory, printer3DSettings);
                                pj.IsJobAddedToListTool = true;
                                pj.StoredLocation = storingBatchItem.SourceFile;
                                pj.VersionNumber = storingBatchItem.VersionNumber;
                                var batchItem = new BatchItem<PrintJobBase>(pj, true);
                                batchItem.Exception = storingBatchItem.Exception;
                                batchItem.State = storingBatchItem.State;
                                batchItem.InitialState = storingBatchItem.InitialState;
                                // Invoke runs the add on the application dispatcher's thread and
                                // waits for it, so items are appended in the order their files are
                                // processed.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    processedBatchItems.Add(batchItem);
                                });
                            }
                            else if (storingBatchItem.InitialState == BatchItem<PrintJobBase>.States.ParameterJob)
                            {
                                // Same steps as the action branch, with a ParameterPrintJob built
                                // from the stored .json copy.
                                ParameterPrintJob pj = new ParameterPrintJob(storingBatchItem.SourceFile, printDataExportDirectory, printer3DSettings);
                                pj.IsJobAddedToListTool = true;
                                pj.StoredLocation = storingBatchItem.SourceFile;
                                pj.VersionNumber = storingBatchItem.VersionNumber;
                                var batchItem = new BatchItem<PrintJobBase>(pj, true);
                                batchItem.Exception = storingBatchItem.Exception;
                                batchItem.State = storingBatchItem.State;
                                batchItem.InitialState = storingBatchItem.InitialState;
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    processedBatchItems.Add(batchItem);
                                });
                            }
                            else
                            {
                                // A fresh PrintJob is read from the stored .csv, and each saved
                                // setting is copied back onto it. ModifyInstructions applies the
                                // saved detection states, and UpdateTransformation restores
                                // translation and rotation.
                                PrintJob pj = new PrintJob(storingBatchItem.SourceFile, printDataExportDirectory, new PrintStructureFileReader(worktable), ProcessTypeEnum.PrintingProcess, worktable.StageCoordinates);
                                pj.StoredLocation = storingBatchItem.SourceFile;
                                pj.ApproachDetectionThreshold = storingBatchItem.ApproachDetectionThreshold;
                                pj.DetectedZHeightAfterApproach = storingBatchItem.DetectedZHeightAfterApproach;
                                pj.DetectionWindowStandard = storingBatchItem.DetectionWindowStandard;
                                pj.DetectionWindowStandardIdle = storingBatchItem.DetectionWindowStandardIdle;
                                pj.ThresholdSensitive = storingBatchItem.ThresholdSensitive;
                                pj.ThresholdStandard = storingBatchItem.ThresholdStandard;
                                pj.ThresholdStandardIdle = storingBatchItem.ThresholdStandardIdle;
                                pj.ThresholdSensitiveMax = storingBatchItem.ThresholdSensitiveMax;
                                pj.ThresholdSensitiveMin = storingBatchItem.ThresholdSensitiveMin;
                                pj.VoxelRetractHeight = storingBatchItem.VoxelRetractHeight;
                                pj.TriggerEstimate = storingBatchItem.TriggerEstimate;
                                pj.PrintRetractDistance = storingBatchItem.PrintRetractDistance;
                                pj.ModifyInstructions(storingBatchItem.HowProcessedVoxelsWereDetected);
                                pj.ProcessedFileInfo = new ProcessedFileInfo();
                                pj.ProcessedFileInfo.ProcessedMinX = storingBatchItem.ProcessedMinX;
                                pj.ProcessedFileInfo.ProcessedMaxX = storingBatchItem.ProcessedMaxX;
                                pj.ProcessedFileInfo.ProcessedMinY = storingBatchItem.ProcessedMinY;
                                pj.ProcessedFileInfo.ProcessedMaxY = storingBatchItem.ProcessedMaxY;
                                pj.ProcessedFileInfo.ProcessedHighestRelativeZ = storingBatchItem.ProcessedHighestRelativeZ;
                                pj.ProcessedFileInfo.wasAtLeastPartOfTheJobProcessed = storingBatchItem.WasAtLeastPartOfTheJobProcessed;
                                pj.InitialRetractDistance = storingBatchItem.InitialRetractDistance;
                                pj.SafetyRetractDistance = storingBatchItem.SafetyRetractDistance;
                                pj.InitialApproachSpeed = storingBatchItem.InitialApproachSpeed;
                                pj.MuteAfterStageMotion = storingBatchItem.MuteAfterStageMotion;
                                pj.IsJobAddedToListTool = true;
                                pj.UpdateTransformation(new Vector2D(storingBatchItem.TranslationX, storingBatchItem.TranslationY), storingBatchItem.RotationAngle,
                                                        new Pos2D(storingBatchItem.RotationCenterX, storingBatchItem.RotationCenterY, worktable.StageCoordinates));
                                var batchItem = new BatchItem<PrintJobBase>(pj, true);
                                batchItem.Exception = storingBatchItem.Exception;
                                batchItem.State = storingBatchItem.State;
                                batchItem.InitialState = storingBatchItem.InitialState;
                                // Tracks the worktable's tallest printed structure. Example: if it
                                // records 50 µm and this job reached 80 µm, it is replaced by this
                                // job's source and 80 µm; a later job at 60 µm leaves it
                                // unchanged.
                                if (worktable.SrcPathAndHeightOfHighestPrintedStructure.Item2 < pj.ProcessedFileInfo.ProcessedHighestRelativeZ)
                                {
                                    worktable.SrcPathAndHeightOfHighestPrintedStructure = new Tuple<string, Length>
                                        (pj.SourceFile, pj.ProcessedFileInfo.ProcessedHighestRelativeZ);
                                }
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    processedBatchItems.Add(batchItem);
                                });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A descriptor that fails to load is logged and skipped, and the remaining
                        // files still load.
                        logger.Error($"The batch item stored in {file.FullName} was not restored ! : {e}");
                    }
                }
            }
        }
    }
}
