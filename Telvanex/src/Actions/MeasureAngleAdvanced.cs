/*
 * Adds two reference markers from a substrate features file to the angle measurement, plus a
 * command that drives the stage to either marker. The constructor subscribes to the shared
 * file-data event, so marker positions are refreshed whenever file data is shared. A load resets
 * both markers, checks the header, and reads "marker,label,X,Y" lines in micrometres with
 * invariant culture. It then picks labels "1" and "2", and shows warnings through message boxes on
 * the application dispatcher. MoveToMarker uses the StageControlTool that PrepareUI fetches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using Telvanex.Base;
using Telvanex.Classes;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using Telvanex.Tools;
using Telvanex.Tools.ShortcutTools;
using Telvanex.Worktable;
using log4net;

namespace Telvanex.Actions;

public class MeasureAngleAdvanced : MeasureAngle
{
    /// <summary>
    /// Same object the base constructor stores; the base field is private, so this class keeps its
    /// own reference.
    /// </summary>
    private FunctionsToShareBetweenComponents sharedFunctions;
    private readonly ILog logger;

    private StageControlTool? stageControlTool;

    /// <summary>
    /// Null until a loaded features file supplies the matching label; reset at the start of every
    /// load.
    /// </summary>
    private Pos2D? markerPosition1;
    private Pos2D? markerPosition2;

    // Marker labels in the substrate features file used to measure the angle
    private const string FirstAngleMarkerId = "1";
    private const string SecondAngleMarkerId = "2";

    public MeasureAngleAdvanced(FunctionsToShareBetweenComponents functionsToShareBetweenComponents) : base(
        functionsToShareBetweenComponents)
    {
        ShowOkButton = false;
        this.sharedFunctions = functionsToShareBetweenComponents;
        // Subscribed in the constructor, so shared file data updates the markers even before
        // PrepareUI runs.
        sharedFunctions.ShareFileDataForSubstrateFeatures += LoadFileDataFromSubstrateFeatures;
        logger = LogFactory.GetLogger(typeof(MeasureAngleAdvanced));
    }

    public Pos2D? MarkerPosition1
    {
        get { return markerPosition1; }
        set
        {
            // Setters notify on every assignment, including unchanged values.
            markerPosition1 = value;
            NotifyPropertyChanged(nameof(MarkerPosition1));
        }
    }

    public Pos2D? MarkerPosition2
    {
        get { return markerPosition2; }
        set
        {
            markerPosition2 = value;
            NotifyPropertyChanged(nameof(MarkerPosition2));
        }
    }

    public AfmCmd MoveToSubstrateCoordinateCmd { get; private set; }


    protected override void PrepareUI(Environment env)
    {
        base.PrepareUI(env);

        // Created once; the parameter is cast to Pos2D, so the view must pass a marker position.
        if (MoveToSubstrateCoordinateCmd == null)
        {
            MoveToSubstrateCoordinateCmd =
                new AfmCmd(_ => { }, ((marker) => MoveToMarker((Pos2D)marker)));
        }

        Description = new MeasureAngleAdvancedDescription { DataContext = this };
        // MoveToMarker dereferences this field, so PrepareUI must have run before any marker move.
        this.stageControlTool = env.ToolPool.GetTool<StageControlTool>();
    }

    protected override void ResetUI(Environment e)
    {
        // Only the base reset runs; the marker positions carry over into the next run.
        base.ResetUI(e);
    }

    /// <summary>
    /// Finds the coordinates of a labelled marker (case-insensitive),
    /// or null if the file contains no such marker.
    /// </summary>
    private static Pos2D? FindMarker(IList<(string Id, Pos2D Position)> markers, string markerId)
    {
        foreach ((string id, Pos2D position) in markers)
        {
            // Labels are compared case-insensitively, and the first match wins when a label
            // repeats.
            if (string.Equals(id, markerId, StringComparison.OrdinalIgnoreCase))
                return position;
        }

        return null;
    }

    private void LoadFileDataFromSubstrateFeatures(string[] fileData, Worktable.Worktable worktable)
    {
        try
        {
            // Reset in case the file is invalid or the markers are missing
            MarkerPosition1 = null;
            MarkerPosition2 = null;

            // An empty file, or a first line that fails the header check, goes to the warning in
            // the else branch.
            if (fileData.Length > 0 && SubstrateFeaturesShortcut.IsFeaturesHeader(fileData[0]))
            {
                List<(string Id, Pos2D Position)> markers = new();

                // Line are in the format "marker,label,X,Y"
                for (int idx = 1; idx < fileData.Length; idx++)
                {
                    // Data lines start after the header. Lines without exactly four
                    // comma-separated fields, or whose first field is not "marker", are skipped
                    // silently; e.g. "Marker, 1 ,250.5,-80" becomes label "1" at (250.5 µm, -80
                    // µm) in the worktable's substrate coordinates. A coordinate that double.Parse
                    // rejects throws into the catch below, leaving both markers null.
                    string[] lineElements = fileData[idx].Split(',');
                    if (lineElements.Length == 4 && lineElements[0].ToLower().Trim() == "marker")
                    {
                        (string, Pos2D) lineInfo =
                            (lineElements[1].Trim(),
                                new Pos2D(
                                    Length.FromMicrometer(double.Parse(lineElements[2],
                                        CultureInfo.InvariantCulture)),
                                    Length.FromMicrometer(double.Parse(lineElements[3],
                                        CultureInfo.InvariantCulture)),
                                    worktable.SubstrateCoordinates));
                        markers.Add(lineInfo);
                    }
                }

                // Either marker can be set without the other; e.g. a file with labels 1 and 3
                // keeps MarkerPosition1, leaves MarkerPosition2 null and reports "1, 3".
                MarkerPosition1 = FindMarker(markers, FirstAngleMarkerId);
                MarkerPosition2 = FindMarker(markers, SecondAngleMarkerId);

                if (MarkerPosition1 == null || MarkerPosition2 == null)
                {
                    string available = markers.Count == 0
                        ? "none"
                        : string.Join(", ", markers.ConvertAll(marker => marker.Id));
                    logger.Warn($"The substrate features file has no marker '{FirstAngleMarkerId}' and " +
                                $"'{SecondAngleMarkerId}'; it contains: {available}.");

                    // Dispatcher.Invoke runs the dialog on the UI thread, whatever thread raised
                    // the file-data event.
                    Application.Current.Dispatcher.Invoke(() =>
                        CustomMessageBox.Show("Substrate features file",
                            $"Markers found: {available}",
                            $"Measuring the angle needs the markers " +
                            $"'{FirstAngleMarkerId}' and '{SecondAngleMarkerId}'.",
                            MessageBoxButton.OK, CustomMessageBoxImage.Warning));
                }
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                    CustomMessageBox.Show("Substrate features file not loaded",
                    fileData.Length > 0
                        ? $"Found instead: {fileData[0].Trim()}"
                        : "(the file is empty)",
                    $"The first line must be '{string.Join(",", SubstrateFeaturesShortcut.ExpectedColumnHeader)}'.",
                    MessageBoxButton.OK, CustomMessageBoxImage.Warning));
            }
        }
        catch (Exception e)
        {
            logger.Error("Error while loading file data from Substrate Features file", e);
            Application.Current.Dispatcher.Invoke(() => CustomMessageBox.Show("Error",
                "Error while loading file data from Substrate Features file!",
                MessageBoxButton.OK, CustomMessageBoxImage.Error));
        }
    }

    /// <summary>
    /// Tries the top camera first, and a failed switch does not stop the move. Stage control is
    /// re-initialised before each move, and only a successful move writes the micrometre values
    /// into the second pair of axis inputs. Always returns null.
    /// </summary>
    private IResult? MoveToMarker(Pos2D point)
    {
        SwitchToTopCamera();

        try
        {
            stageControlTool.StageControlVM.InitStageControl();

            if (!stageControlTool.StageControlVM.MoveToSubstrateCoordinate(point))
            {
                logger.Error("We could not move to the selected position");
                CurrentState = $"The selected position is not reachable.";
            }
            else
            {
                // double.ToString here uses the current culture, while the file was parsed with
                // the invariant culture.
                stageControlTool.StageControlVM.XAxisInput2 = point.X.ToMicrometer().ToString();
                stageControlTool.StageControlVM.YAxisInput2 = point.Y.ToMicrometer().ToString();
            }
        }
        catch (Exception ex)
        {
            logger.Error("We could not move to the selected position", ex);
            CurrentState = $"The selected position is not reachable.";
        }

        return null;
    }
}
