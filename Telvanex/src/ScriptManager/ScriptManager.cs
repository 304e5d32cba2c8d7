/*
 * Builds the workflow scripts the UI offers and keeps the list of active ones. The constructor
 * creates the shared action instances and the Prepare System script. It then starts the active
 * list from the general scripts plus the development and maintenance sets that the flavor flags
 * select, sorted by DisplayOrder. Each script set is built lazily once and cached, so later add
 * and remove calls work on the same Script instances, and every such change replaces the active
 * list and raises ScriptsChanged. A static substrate-confirmation event turns the Prepare System
 * script on and off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telvanex.Actions;
using Telvanex.Actions.InitializeHardware;
using Telvanex.Actions.MountCantilever;
using Telvanex.Actions.Print3D;
using Telvanex.Actions.ProbePrintingWorkflowActions;
using Telvanex.Classes;
using Telvanex.Settings;

namespace Telvanex.ScriptManager;

public class ScriptManager
{
    /// <summary>
    /// Cached script sets, each null until its property is first read. The Remove methods test
    /// these fields so that removing never builds a set just to take it away.
    /// </summary>
    private List<Script> maintenanceScripts = null;

    private List<Script> developmentScripts = null;

    private List<Script> generalScripts = null;

    private List<Script> internalScripts = null;

    /// <summary>
    /// The list behind Scripts. It is replaced by a new list on every add or remove rather than
    /// edited in place, so a reference obtained earlier keeps the old contents.
    /// </summary>
    private List<Script> activeScripts = null;

    /// <summary>
    /// These action instances are placed inside the scripts built below, so state on the action a
    /// script runs is the same object reachable through these fields.
    /// </summary>
    internal Printing3D Printing3D = null;
    internal MappingAction MappingAction = null;

    internal MeasureAngle MeasureAngle = null;
    internal MeasureAngleAdvanced MeasureAngleAdvanced = null;

    internal FillCantilever FillCantilever = null;

    internal ConfigureCantileverBot configureCantileverBot = null;

    private FunctionsToShareBetweenComponents sharedFunctions = null;

    private SoftwareFlavor softwareFlavor;

    public event EventHandler ScriptsChanged;

    /// <summary>
    /// Shared category instances, so every script in one category refers to the same object. Script
    /// numbers repeat across categories, with several scripts using 1.
    /// </summary>
    static readonly ScriptCategory CatPreparation = new(10, "Preparation");
    static readonly ScriptCategory CatPlateHandling = new(20, "Plate Handling");
    static readonly ScriptCategory CatInternal = new(30, "Internal");
    static readonly ScriptCategory CatApplication = new(40, "Application");
    static readonly ScriptCategory CatMaintenance = new(50, "Maintenance");
    static readonly ScriptCategory CatCalibration = new(60, "Calibration");
    static readonly ScriptCategory CatDevelopment = new(70, "Development");

    private Script prepareSystemScript;

    /// <summary>
    /// functionsToShareBetweenComponents may be left null; it is passed unchanged to both
    /// angle-measurement actions.
    /// </summary>
    public ScriptManager(SoftwareFlavor flavor, FunctionsToShareBetweenComponents functionsToShareBetweenComponents = null)
    {
        softwareFlavor = flavor;
        sharedFunctions = functionsToShareBetweenComponents;

        // The shared actions must exist before any script list is built, because the lists embed
        // these exact objects rather than new ones.
        Printing3D = new();
        MappingAction = new();
        MeasureAngle = new(sharedFunctions);
        MeasureAngleAdvanced = new(sharedFunctions);
        FillCantilever = new();
        configureCantileverBot = new();
        // Must be created before GeneralScripts is first read below, since that getter inserts
        // this instance; reading it earlier would put null into the list.
        prepareSystemScript = new(3, "Prepare System", CatPreparation, [
            configureCantileverBot,
            new ProbeControl("Choose Probe"),
            FillCantilever,
            new ConfigurePlate("Insert Well Plate"),
            new GoToWell(),
            new AlignBeam(),
            new SweepMirror(),
            new InitialCalibrationOffsetAction()
            ],
            "workflows/prepare/",
            true
        );

        // The handler toggles prepareSystemScript, so this subscription has to come after that
        // field is assigned.
        SubstrateNameClass.SubstrateConfirmationChange += SubstrateNameClass_SubstrateConfirmationChanged;

        // Copies the cached general list, so the AddRange calls below do not change generalScripts
        // itself.
        var selectedScripts = new List<Script>(GeneralScripts);

        if (flavor.HasFlag(SoftwareFlavor.Development))
        {
            selectedScripts.AddRange(DevelopmentScripts);
        }

        if (flavor.HasFlag(SoftwareFlavor.Maintenance))
        {
            selectedScripts.AddRange(MaintenanceScripts);
        }

        // OrderBy is stable, so scripts with equal DisplayOrder keep the order in which they were
        // added here.
        activeScripts = selectedScripts.OrderBy(s => s.DisplayOrder)
            .ToList();
    }

    /// <summary>
    /// Runs for each confirmation change raised by SubstrateNameClass. A confirmed substrate
    /// enables Prepare System and an unconfirmed one disables it.
    /// </summary>
    private void SubstrateNameClass_SubstrateConfirmationChanged(bool isConfirmed)
    {
        if (isConfirmed)
        {
            prepareSystemScript.Enable();
        }
        else
        {
            prepareSystemScript.Disable();
        }
    }

    /// <summary>
    /// Built on first read from softwareFlavor. A flavor without the Development flag gets the two
    /// manual-guided preparation scripts plus the five shared ones, seven in all; with Development
    /// set, it gets only the five.
    /// </summary>
    private List<Script> GeneralScripts
    {
        get
        {
            if (generalScripts == null)
            {
                generalScripts = [];

                if (!softwareFlavor.HasFlag(SoftwareFlavor.Development))
                {
                    // The manual links are concatenated from Environment.LinkToCapaManual when the
                    // list is first built, so a later change to that value does not reach these
                    // actions.
                    generalScripts.AddRange(
                        [
                            new Script(1, "Prepare Printing Chamber", CatPreparation, [
                                new TextWithLinkAction("Assemble Chamber", "To assemble the printing chamber, follow the instructions in the", "manual", Telvanex.Environment.LinkToCapaManual + "/workflows/preparechamber/#chamber_assembly"),
                                new OpenPotentiostat(),
                                new TextWithLinkAction("Prepare Substrate", "To prepare the substrate, follow the instructions in the", "manual", Telvanex.Environment.LinkToCapaManual + "/workflows/preparechamber/#prepare-sample"),
                                new TextWithLinkAction("Load Substrate", "To load the substrate, follow the instructions in the", "manual", Telvanex.Environment.LinkToCapaManual + "/workflows/preparechamber/#substrate-loading"),
                                ],
                                "workflows/preparechamber/",
                                true
                            ),
                            new Script(2, "Prepare Probe", CatPreparation, [
                                new TextWithLinkAction("Prepare Probe", "To prepare the probe, follow the instructions in the", "manual", Telvanex.Environment.LinkToCapaManual + "/workflows/probepreparation/")
                                ],
                                "workflows/probepreparation/",
                                true
                            ),
                        ]
                    );
                }

                generalScripts.AddRange(
                    [
                        prepareSystemScript,
                        new Script(1, "Exchange Plates", CatPlateHandling, [
                            new ConfigureWorktable(true),
                            ],
                            "workflows/exchangeplates/",
                            true
                        ),
                        new Script(1, "Measure Angle", CatApplication, [
                            MeasureAngle],
                            "workflows/measureangle/"
                        ),
                        new Script(2, "Mapping", CatApplication, [
                            new SelectPositions(SelectorMode.Grid, SelectorMode.Grid, CameraPositions.Top, true),
                            MappingAction],
                            "workflows/tiltmeasurement/"
                        ),
                        new Script(3, "3D Printing", CatApplication, [
                            Printing3D],
                            "workflows/3dprinting/"
                        ),
                    ]
                );
            }

            return generalScripts;
        }
    }

    /// <summary>
    /// Never part of the constructor's selection; only AddInternalScripts brings these in, for
    /// example through the scriptmanager console command.
    /// </summary>
    private List<Script> InternalScripts
    {
        get
        {
            if (internalScripts == null)
            {
                internalScripts = [
                    new Script(1, "Measure Deflection", CatInternal, [
                        new MeasureDeflection(),
                    ],
                    null,
                    true),
                    new Script(2, "Measure Sensitivity", CatInternal, [
                        new MeasureSensitivity()]),
                ];
            }

            return internalScripts;
        }
    }

    /// <summary>
    /// Added at construction when the Maintenance flag is set, or later through
    /// AddMaintenanceScripts.
    /// </summary>
    private List<Script> MaintenanceScripts
    {
        get
        {
            if (maintenanceScripts == null)
            {
                maintenanceScripts = [
                    new Script(1, "Rail Lubrication", CatMaintenance, [
                        new RailLubrication()],
                        "/installation/stagemaintenance/",
                        true
                    ),
                    new Script(2, "Head Nose Cleaning", CatMaintenance, [
                        new ConfigurePlate("Insert Probe Holder"),
                        new ProbeControl("Drop Probe"),
                        new ConfigurePlate("Insert Well Plate"),
                        new StatementAction("Fill Wells", "Fill well A1 with 2 ml of distilled water. Fill well A2 with 2 ml of isopropanol.", true),
                        new GoToWashTool(),
                        new ConfigurePlate("Insert Probe Holder"),
                        new ProbeControl("Grip Probe"),
                        ],
                        "installation/bothead/#standard-head-nose-cleaning",
                        true
                    ),
                    new Script(1, "Setup Lenses",CatCalibration, [
                        new ShowLensSettings(),
                        new StatementAction("Apply", "You need to restart the software to apply the new list of magnifications.", false),
                        ],
                        "installation/calibration/#lens-configuration"
                    ),
                    new Script(2, "Align Camera", CatCalibration, [
                        new AlignCameraBot(),
                        new StatementAction("Fix Camera", "Remember to properly fix the camera.", false),
                        ],
                        "installation/calibration/#Bottom_camera_alignment"
                    ),
                    new Script(3, "Calibrate XY (Head)", CatCalibration, [
                        new HeadCalibrationXY()],
                        "installation/calibration/#calibrate-xy-head",
                        true
                    ),
                    new Script(4, "Calibrate XY (Stage)", CatCalibration, [
                        new StageCalibrationXY()],
                        "installation/calibration/#calibrate-xy-stage",
                        true
                    ),
                    new Script(5, "Calibrate Z (Height)", CatCalibration, [
                        new StageCalibrationZ()],
                        "installation/calibration/#calibrate-z-height",
                        true
                    ),
                    new Script(6, "Calibrate Pixel Size", CatCalibration, [
                        new MeasureLensPixelSizeBot()],
                        "installation/calibration/#calibrate-pixel-size"
                    ),
                    new Script(7, "Calibrate Alignment Motor", CatCalibration, [
                        new CalibrateSquiggleAction()],
                        "installation/calibration/#calibrate-alignment-motor"
                    ),
                    new Script (8, "Measure Top Camera Offset", CatCalibration, [
                        new SelectPositions(SelectorMode.CrossHair, SelectorMode.CrossHair, CameraPositions.Bottom, false),
                        new MeasureTopCameraOffsetXY()],
                        "installation/calibration/#measure-top-camera-offset",
                        true
                    ),
                    new Script(9, "Calibrate XY (Stage) (fine)", CatCalibration, [
                        new ProbeControl("Drop Probe"),
                        new StageCalibrationXYFineTuning()],
                        "installation/calibration/#calibrate-xy-stage-fine-tuning",
                        true
                    ),
                    new Script(10, "Store Settings", CatCalibration, [
                        new BackupSettings()],
                        "",
                        true
                    ),
                ];
            }

            return maintenanceScripts;
        }
    }

    /// <summary>
    /// Included only when the Development flag is set at construction; there is no public method to
    /// add or remove this set afterwards.
    /// </summary>
    private List<Script> DevelopmentScripts
    {
        get
        {
            if (developmentScripts == null)
            {
                developmentScripts = [
                    new Script(1, "Probe Printing", CatDevelopment, [
                        new SubstrateFeatures(),
                        MeasureAngleAdvanced
                        ],
                        null,
                        true
                    ),
                ];
            }

            return developmentScripts;
        }
    }

    /// <summary>
    /// Gets the collection of available/active scripts.
    /// </summary>
    public IEnumerable<Script> Scripts => activeScripts;

    /// <summary>
    /// Calling this twice leaves the list unchanged, because the cached instances are already
    /// active and Union drops them; ScriptsChanged is still raised again.
    /// </summary>
    public void AddMaintenanceScripts()
    {
        AddScripts(MaintenanceScripts);
    }

    public void AddInternalScripts()
    {
        AddScripts(InternalScripts);
    }

    /// <summary>
    /// Does nothing when the set was never built, since none of its scripts can then be active.
    /// </summary>
    public void RemoveMaintenanceScripts()
    {
        if (maintenanceScripts != null)
        {
            RemoveScripts(MaintenanceScripts);
        }
    }

    public void RemoveInternalScripts()
    {
        if (internalScripts != null)
        {
            RemoveScripts(internalScripts);
        }
    }

    /// <summary>
    /// Union keeps the active scripts first and drops duplicates. The result is re-sorted so that
    /// added scripts land at their DisplayOrder position instead of at the end.
    /// </summary>
    private void AddScripts(List<Script> addScripts)
    {
        activeScripts = new List<Script>(activeScripts.Union(addScripts)).OrderBy(s => s.DisplayOrder).ToList();
        ScriptsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Except keeps the remaining scripts in their current order, so no re-sort is needed. It also
    /// collapses any duplicates already in the active list.
    /// </summary>
    private void RemoveScripts(List<Script> removeScripts)
    {
        activeScripts = new List<Script>(activeScripts.Except(removeScripts));
        // Raised even when none of the given scripts was active.
        ScriptsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Finds the active script named exactly "Mapping" and returns its first MappingAction. First
    /// throws InvalidOperationException if either is absent, and the type filter guarantees that
    /// the cast succeeds.
    /// </summary>
    internal MappingAction GetMappingAction()
    {
        return (MappingAction)Scripts.First(item => item.Name == "Mapping").Actions.First(item => item is MappingAction);
    }
}
