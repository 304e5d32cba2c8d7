/*
 * Registers the application's start-up and teardown steps with an InitializationManager as named
 * entries, each giving a key, the resource it provides, a set of other resources combined with
 * bitwise OR, a start action and a teardown action. Most actions come in from the caller, so the
 * class only decides the keys, resources and pairing. The video pipeline's thread start and
 * disposal are the only actions it defines itself, through the Environment it holds. The flag sets
 * tie entries together, since several name resources that other entries here provide, such as
 * DeviceInitDlg and CoordinateSystems.
 */
using System;
using Telvanex.Initialization;

namespace Telvanex.Services
{
    /// <summary>
    /// Service for initializing the environment and registering hardware resources
    /// </summary>
    public class EnvironmentInitializer
    {
        /// <summary>
        /// Keys that identify each registration with the manager; each Register call below uses a
        /// different one.
        /// </summary>
        private const string InternalDevInitProgressKey = "_internal_devInitProgress";
        private const string InternalSysInitProgressKey = "_internal_sysInitProgress";
        private const string InternalInitClassesKey = "_internal_InitClasses";
        private const string InternalCoordinateSystemsKey = "_internal_coordinateSystems";
        private const string InternalStartDraggingKey = "_internal_startDragging";
        private const string StoreSubstrateKey = "_store_Substrate";

        /// <summary>
        /// Read only inside the video-pipeline delegates, so its videoControl is looked up when
        /// those delegates run, not when they are registered.
        /// </summary>
        private readonly Environment environment;
        private readonly InitializationManager initManager;

        /// <summary>
        /// Initializes a new instance of the EnvironmentInitializer class
        /// </summary>
        /// <param name="env">The environment instance</param>
        /// <param name="initMgr">The initialization manager</param>
        public EnvironmentInitializer(Environment env, InitializationManager initMgr)
        {
            // Both arguments are checked here, so RegisterInitializations can call through them
            // without null checks.
            this.environment = env ?? throw new ArgumentNullException(nameof(env));
            this.initManager = initMgr ?? throw new ArgumentNullException(nameof(initMgr));
        }

        /// <summary>
        /// Registers initialization of resources for hardware devices
        /// </summary>
        /// <param name="showInitializationProgress">Action to show initialization progress</param>
        /// <param name="showShutdownProgress">Action to show shutdown progress</param>
        /// <param name="showHardwareCalibrationProgress">Action to show hardware calibration progress</param>
        /// <param name="initOfClasses">Action to initialize classes <see cref="Environment.InitOfClasses"/></param>
        /// <param name="shutdown">Action to shutdown</param>
        /// <param name="initializeCoordinateSystems">Action to initialize coordinate systems</param>
        public void RegisterInitializations(
            System.Action showInitializationProgress,
            System.Action<InitializationManager> showShutdownProgress,
            System.Action showHardwareCalibrationProgress,
            System.Action initOfClasses,
            System.Action shutdown,
            System.Action initializeCoordinateSystems)
        {
            // The flag set is WPF alone, which the later entries also include.
            initManager.Register(InternalDevInitProgressKey, InitializationManager.Resources.DeviceInitDlg,
                InitializationManager.Resources.WPF, showInitializationProgress,
                delegate
                {
                    // Wraps the caller's one-argument shutdown action into a parameterless
                    // delegate by passing this instance's manager.
                    showShutdownProgress(initManager);
                });

            // The flag set includes DeviceInitDlg, the resource the first entry provides; the
            // teardown is an empty delegate.
            initManager.Register(InternalSysInitProgressKey, InitializationManager.Resources.SysInitDlg,
                InitializationManager.Resources.WPF | InitializationManager.Resources.DevBot | InitializationManager.Resources.DeviceInitDlg,
                showHardwareCalibrationProgress, delegate { });

            // The caller's shutdown action becomes this entry's teardown.
            initManager.Register(InternalInitClassesKey, InitializationManager.Resources.InitClasses,
                InitializationManager.Resources.WPF | InitializationManager.Resources.DevBot | InitializationManager.Resources.DevPressure,
                initOfClasses, shutdown);

            // The teardown is a no-op, so only the start action has any effect.
            initManager.Register(InternalCoordinateSystemsKey, InitializationManager.Resources.CoordinateSystems,
                InitializationManager.Resources.DevBot, initializeCoordinateSystems, delegate { });

            // The flag set includes VideoPipeline.
            initManager.Register(InternalStartDraggingKey, InitializationManager.Resources.StageDragging,
                InitializationManager.Resources.WPF | InitializationManager.Resources.DevBot |
                InitializationManager.Resources.VideoPipeline,
                delegate
                {
                    // Starts the video thread that the paired teardown below disposes.
                    environment.videoControl.StartThread();
                }, delegate
                {
                    environment.videoControl.Dispose();
                });

            // Both delegates are empty, so this entry contributes only its LoadSubstrate resource
            // and flag set to the manager.
            initManager.Register(StoreSubstrateKey, InitializationManager.Resources.LoadSubstrate,
                InitializationManager.Resources.WPF | InitializationManager.Resources.Settings |
                InitializationManager.Resources.DevBot | InitializationManager.Resources.CoordinateSystems,
                delegate { }, delegate { });
        }
    }
}
