/*
 * Creates and holds the model objects that other parts of the program reach through one instance:
 * print properties, shared functions, rail lubrication settings, data manager, script manager, bot
 * and collision checking. The constructor builds them in dependency order. ConfigureCollisionModel
 * later copies cantilever values into the options of the collision model that the checker was
 * built from.
 */
using Telvanex.CollisionChecking;
using Telvanex.Classes;
using Telvanex.DataManager;
using Telvanex.Devices;
using Telvanex.Settings;
using Telvanex.ScriptManager;
using Telvanex.StatusManager;

namespace Telvanex
{
    public class EnvironmentModel
    {
        /// <summary>
        /// Auto-property initializers run before the constructor body, so RailLubricationSettings
        /// is built with "settings" as its root tag.
        /// </summary>
        public string SettingsRootTag { get; } = "settings";
        public EnvironmentModel(SoftwareFlavor flavor)
        {
            PrintPropertiesStore = new PrintPropertiesStore();
            FunctionsSharedBetweenComponents = new FunctionsToShareBetweenComponents();
            RailLubricationSettings = new RailLubricationSettings(SettingsRootTag);
            DataManager = new DataManager.DataManager();

            Flavor = flavor;
            // ScriptManager gets the shared functions created above and must exist before Bot,
            // which takes it.
            ScriptManager = new ScriptManager.ScriptManager(flavor, FunctionsSharedBetweenComponents);
            Bot = new Bot(flavor, ScriptManager);

            CollisionModel = new BatchCollisionModel(new CollisionOptions());
            CollisionChecker = new CollisionChecker(CollisionModel);
        }

        public CollisionChecker CollisionChecker { get; }
        public RailLubricationSettings RailLubricationSettings { get; }

        /// <summary>
        /// Public field that the constructor does not assign, so it stays null until it is set from
        /// outside; the USB handlers in MainWindow call it.
        /// </summary>
        public SystemInfoReporter SystemInfoReporter;

        public SoftwareFlavor Flavor { get; }
        public Bot Bot { get; }
        public BatchCollisionModel CollisionModel { get; private set; }

        public void ConfigureCollisionModel(CantileverSettings cantilever)
        {
            // A null cantilever leaves the current collision options unchanged.
            if (cantilever == null)
            {
                return;
            }

            CollisionModel.Options.Consumable.AdapterVersion = cantilever.AdapterVersion;
            // Will be relevant for multiple printheads
            CollisionModel.Options.Consumable.IontipVersion = CollisionChecking.IontipVersion.V2;

            CollisionModel.Options.VoxelPaddingDiameterInMicrometer = cantilever.VoxelPaddingDiameterInMicrometer;
        }

        public PlateManager PlateManager { get; set; }
        public FunctionsToShareBetweenComponents FunctionsSharedBetweenComponents { get; }
        public DataManager.DataManager DataManager { get; }
        public ScriptManager.ScriptManager ScriptManager { get; set; }
        public DisplayManager DisplayManager { get; set; }        
        public PrintPropertiesStore PrintPropertiesStore { get; set; }
    }
}
