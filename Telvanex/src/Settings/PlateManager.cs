using System.Collections.Generic;
using System.Linq;
using Telvanex.Base.Plates;
using Telvanex.Initialization;
using Telvanex.StatusManager;

namespace Telvanex.Settings;

/// <summary>
/// Stores the loaded plates as user plates and debug plates .
/// Offers proper access and combination .
/// </summary>
public class PlateManager
{
    private readonly PlateLoader loader;
    private readonly IStatusMessageContainer publisher;

    /// <summary>
    /// It is the old plate: no left-right differentiation
    /// </summary>
    public List<IPlate> Plates => UseDebugPlates ? loader.Plates.Concat(loader.DebugPlates).ToList() : loader.Plates;

    public List<IPlate> LeftPlates =>
        UseDebugPlates ? loader.LeftPlates.Concat(loader.DebugPlates).ToList() : loader.LeftPlates;

    public List<IPlate> RightPlates =>
        UseDebugPlates ? loader.RightPlates.Concat(loader.DebugPlates).ToList() : loader.RightPlates;

    /// <summary>
    /// If true, the debug plates are concatenated with the user plates.
    /// This allows quick switching between user workflow and debug process.
    /// </summary>
    public bool UseDebugPlates { get; set; }

    public PlateManager(InitializationManager initManager, IStatusMessageContainer publisher)
    {
        this.publisher = publisher;
        loader = new PlateLoader();
        // Plate loading is registered to run after settings initialisation. The two trailing flags
        // are passed exactly as InitializationManager expects them.
        initManager.Register(
            "Load user plates",
            InitializationManager.Resources.Settings,
            InitializationManager.Resources.None,
            InitLoader,
            () => { },
            true,
            false
        );
    }

    private void InitLoader()
    {
        // Init method returns potential loading errors
        var errors = loader.Init();
        // We need to loop through them and generate warning messages
        foreach (var error in errors)
            publisher.AddMessage(new StatusError(MessageType.Warning, error.Message, error));
    }
}
