/*
 * Registers six named startup steps with an InitializationManager, each with an init action, a
 * shutdown action and Resources values. The caller supplies most of these actions as delegates, so
 * this class mostly wires keys, Resources values and callbacks together. Its own code reaches into
 * the environment only in the stage dragging step, which starts and disposes the video control.
 * Each call to RegisterInitializations registers the same six keys again.
 */
using Telvanex.Initialization;
using Telvanex.Shared.Logging;
using log4net;

namespace Telvanex.Services
{
    /// <summary>
    /// Handles the registration and setup of application initialization procedures.
    /// </summary>
    public class EnvironmentInitializer
    {
        // Class-level keys for initialization steps
        private const string InternalDevInitProgressKey = "_internal_devInitProgress";
        private const string InternalSysInitProgressKey = "_internal_sysInitProgress";
        private const string InternalInitClassesKey = "_internal_InitClasses";
        private const string InternalCoordinateSystemsKey = "_internal_coordinateSystems";
        private const string InternalStartDraggingKey = "_internal_startDragging";
        private const string StoreSubstrateKey = "_store_Substrate";

        /// <summary>
        /// Read only inside the StageDragging lambdas, which capture this instance, so
        /// environment.videoControl is looked up when those actions run, not when they are
        /// registered.
        /// </summary>
        private readonly Environment environment;
        private readonly InitializationManager initManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnvironmentInitializer"/> class.
        /// </summary>
        /// <param name="env">The environment instance to initialize.</param>
        /// <param name="initMgr">The initialization manager instance.</param>
        public EnvironmentInitializer(Environment env, InitializationManager initMgr)
        {
            // Both dependencies are checked here, so a null argument fails at construction instead
            // of later inside a registered lambda.
            this.environment = env ?? throw new System.ArgumentNullException(nameof(env));
            this.initManager = initMgr ?? throw new System.ArgumentNullException(nameof(initMgr));
        }

        /// <summary>
        /// Registers all necessary initialization procedures with the <see cref="InitializationManager"/>.
        /// </summary>
        public void RegisterInitializations(
            System.Action showInitializationProgress,
            System.Action<InitializationManager> showShutdownProgress,
            System.Action showHardwareCalibrationProgress,
            System.Action initOfClasses,
            System.Action shutdown,
            System.Action initializeCoordinateSystems)
        {
            // The shutdown delegate is wrapped in a lambda so that showShutdownProgress always
            // receives this same initManager instance.
            initManager.Register(
                InternalDevInitProgressKey,
                InitializationManager.Resources.DeviceInitDlg,
                InitializationManager.Resources.WPF,
                showInitializationProgress,
                () => showShutdownProgress(initManager));

            // Steps with nothing to undo register an empty lambda as their shutdown action, as the
            // hardware calibration step does here. Its third argument combines three Resources
            // flags with bitwise OR.
            initManager.Register(
                InternalSysInitProgressKey,
                InitializationManager.Resources.SysInitDlg,
                InitializationManager.Resources.WPF |
                    InitializationManager.Resources.DevBot |
                    InitializationManager.Resources.DeviceInitDlg,
                showHardwareCalibrationProgress,
                () => { });

            // The caller's shutdown delegate is attached to the class initialization step, not to
            // either progress dialog step.
            initManager.Register(
                InternalInitClassesKey,
                InitializationManager.Resources.InitClasses,
                InitializationManager.Resources.WPF |
                    InitializationManager.Resources.DevBot |
                    InitializationManager.Resources.DevPressure,
                initOfClasses,
                shutdown);

            initManager.Register(
                InternalCoordinateSystemsKey,
                InitializationManager.Resources.CoordinateSystems,
                InitializationManager.Resources.DevBot,
                initializeCoordinateSystems,
                () => { });

            // Starting the video thread is this step's init action, and disposing the video
            // control is its matching shutdown action.
            initManager.Register(
                InternalStartDraggingKey,
                InitializationManager.Resources.StageDragging,
                InitializationManager.Resources.WPF |
                    InitializationManager.Resources.DevBot |
                    InitializationManager.Resources.VideoPipeline,
                () =>
                {
                    environment.videoControl.StartThread();
                },
                () =>
                {
                    environment.videoControl.Dispose();
                });

            // Both actions of the substrate step are empty, so this registration only gives the
            // manager its key and Resources values.
            initManager.Register(
                StoreSubstrateKey,
                InitializationManager.Resources.LoadSubstrate,
                InitializationManager.Resources.WPF |
                    InitializationManager.Resources.Settings |
                    InitializationManager.Resources.DevBot |
                    InitializationManager.Resources.CoordinateSystems, 
                () => { },
                () => { });
        }
    }
}
