/*
 * Builds each device with callbacks that post its errors and warnings to that device's own status,
 * and adds the six statuses to the status manager. RegisterInitializations gives the
 * initialization manager a start and a stop step per device. A start step initializes the device,
 * loads saved settings, publishes the active configuration in Settings, and only then marks the
 * device ready and running. A stop step clears the flag and sets the status to waiting before
 * disposing. ImmediateShutdown skips those steps and disposes everything directly.
 */
using System;
using log4net;
using Telvanex.Initialization;
using Telvanex.Settings;
using Telvanex.Shared;
using Telvanex.Shared.Logging;
using Telvanex.StatusManager;
using Res = Telvanex.Initialization.InitializationManager.Resources;

namespace Telvanex.Devices
{
    /// <summary>
    /// Creates the devices (bot, cameras, lens, pressure and temperature controller, barcode
    /// reader), shows one status per device and registers their start and stop with the
    /// initialization manager. Each device provides its Dev* resource even when it is absent, so
    /// the nodes that depend on it can still be resolved.
    /// </summary>
    public class DeviceManager
    {
        private readonly ILog logger = LogFactory.GetLogger(typeof(DeviceManager));
        private readonly Environment environment;
        /// <summary>
        /// Only the controller status is created as fatal on error.
        /// </summary>
        private readonly DeviceStatus botStatus = new("Controller", isFatalOnError: true);
        private readonly DeviceStatus microscopeStatus = new("Lens");
        private readonly DeviceStatus pressureStatus = new("Pressure controller");
        private readonly DeviceStatus temperatureStatus = new("Temperature controller");
        private readonly DeviceStatus barcodeStatus = new("Barcode reader");
        /// <summary>
        /// Set and cleared only by the start and stop steps and by ImmediateShutdown; read by
        /// EnsureVideoFeedReady and EnsureMicroscopeIsReady.
        /// </summary>
        private bool isVideoFeedReady;
        private bool isMicroscopeReady;

        public DeviceManager(Environment env)
        {
            environment = env;
            Bot = env.EnvironmentModel.Bot;
            Settings = env.Settings.InstrumentSettings;
            // The reporter lambdas capture the status object, so later failures inside a device
            // land on its own status; VideoStatus comes from a property initializer and is already
            // set when this runs.
            VideoFeed = new VideoFeed(ErrorReporter(VideoStatus), WarningReporter(VideoStatus));
            Microscope = new Microscope();
            PressureController = new PressureController(env, ErrorReporter(pressureStatus), WarningReporter(pressureStatus));
            TemperatureGrabber = new TemperatureGrabber(WarningReporter(temperatureStatus));
            BarcodeReader = new BarcodeReader();

            foreach (var s in new[] { botStatus, VideoStatus, microscopeStatus, pressureStatus, temperatureStatus, barcodeStatus })
                env.StatusManager.Add(s);
        }

        public Bot Bot { get; }
        public VideoFeed VideoFeed { get; }
        public Microscope Microscope { get; }
        public PressureController PressureController { get; }
        public TemperatureGrabber TemperatureGrabber { get; }
        public BarcodeReader BarcodeReader { get; }

        /// <summary>
        /// The active settings of the devices.
        /// </summary>
        public InstrumentSettingsVM Settings { get; }

        public DeviceStatus VideoStatus { get; } = new("Camera");

        public bool IsBotReady { get; private set; }
        public bool IsPressureControllerReady { get; private set; }
        public bool IsBarcodeReaderReady { get; private set; }

        public void EnsureBotIsPresent() => Ensure(IsBotReady, "The controller is not ready.");

        public void EnsureBotAxesAreReady()
        {
            EnsureBotIsPresent();
            // Presence is checked first, so a missing controller throws the controller message
            // before the bot is queried.
            Ensure(Bot.AreAxesInitialized(true), "The stage axes are not initialized.");
        }

        /// <summary>
        /// The lens needs both a completed start step and a known total magnification; if either is
        /// missing, this throws.
        /// </summary>
        public void EnsureMicroscopeIsReady() => Ensure(isMicroscopeReady && Microscope.TotalMagnification.HasValue, "The lens is not ready.");

        public void EnsurePressureControllerIsReady() => Ensure(IsPressureControllerReady, "The pressure controller is not ready.");

        public void EnsureVideoFeedReady() => Ensure(isVideoFeedReady, "The camera is not ready.");

        public void RegisterInitializations()
        {
            var init = environment.InitManager;
            var settings = environment.Settings;

            init.Register(botStatus, Res.DevBot, Res.None, () =>
            {
                // The layout's network configuration is applied only when it is non-empty;
                // otherwise SetNetworkConfig is skipped.
                var network = InstrumentLayout.GetLayout().NetworkConfig;
                if (!string.IsNullOrEmpty(network))
                    Bot.SetNetworkConfig(network);
                Bot.Connect(ErrorReporter(botStatus), settings.ChamberSettings.IsLatexCoverPresent, environment.Worktable);
                Bot.Initialize();
                // Settings are loaded only after Connect and Initialize; problems reported through
                // the callback become warnings on the controller status.
                settings.LoadDeviceSettings(SettingsHandler.DeviceTypes.Bot, Bot, ConfigurationReporter(botStatus));
                Settings.BotSettings = Bot.ActiveConfiguration;
                // Ready runs last, so if any step above throws, the flag stays false and the
                // status does not turn running.
                Ready(botStatus, () => IsBotReady = true);
            }, () => Stop(botStatus, () => IsBotReady = false, Bot.Dispose), true, true);

            init.Register(VideoStatus, Res.DevCamera, Res.None, () =>
            {
                VideoFeed.Init();
                VideoFeed.ConfigureDefaults();
                VideoFeed.BindSettings();
                Settings.CameraSettings = VideoFeed.ActiveConfiguration;
                Ready(VideoStatus, () => isVideoFeedReady = true);
            }, () => Stop(VideoStatus, () => isVideoFeedReady = false, VideoFeed.Dispose), true, true);

            init.Register(microscopeStatus, Res.DevMicroscope, Res.None, () =>
            {
                Microscope.Init();
                settings.LoadDeviceSettings(SettingsHandler.DeviceTypes.Microscope, Microscope, ConfigurationReporter(microscopeStatus));
                Settings.MicroscopeSettings = Microscope.ActiveConfiguration;
                Ready(microscopeStatus, () => isMicroscopeReady = true);
            }, () => Stop(microscopeStatus, () => isMicroscopeReady = false, Microscope.Dispose), true, true);

            init.Register(pressureStatus, Res.DevPressure, Res.None, () =>
            {
                PressureController.Init();
                PressureController.ConfigureDefaults();
                settings.LoadDeviceSettings(SettingsHandler.DeviceTypes.PressureController, PressureController, ConfigurationReporter(pressureStatus));
                Settings.PressureControllerSettings = PressureController.ActiveConfiguration;
                Ready(pressureStatus, () => IsPressureControllerReady = true);
            }, () => Stop(pressureStatus, () => IsPressureControllerReady = false, PressureController.Dispose), true, true);

            // The chamber's temperature controller is only started when the chamber settings enable it.
            init.Register(temperatureStatus, Res.DevTemperatureController, Res.None, () =>
            {
                // With the flag off the controller is not started, yet the status still turns
                // running and the stop step still disposes the grabber.
                if (settings.ChamberSettings.UseTemperatureControllerFlag)
                    TemperatureGrabber.InitTemperatureController(settings.ChamberSettings, settings.SystemSettings);
                Ready(temperatureStatus, () => { });
            }, () => Stop(temperatureStatus, () => { }, TemperatureGrabber.Dispose), true, true);

            init.Register(barcodeStatus, Res.DevBarcode, Res.None, () =>
            {
                BarcodeReader.Init();
                Ready(barcodeStatus, () => IsBarcodeReaderReady = true);
            }, () => Stop(barcodeStatus, () => IsBarcodeReaderReady = false, BarcodeReader.Dispose), true, true);
        }

        /// <summary>
        /// Stops all devices at once, outside the initialization graph; each failure is only logged.
        /// </summary>
        public void ImmediateShutdown()
        {
            // The flags are cleared before any disposal, so Ensure checks fail at once while the
            // devices are torn down.
            IsBotReady = IsPressureControllerReady = IsBarcodeReaderReady = isVideoFeedReady = isMicroscopeReady = false;
            // The bot is disposed last. A failing Dispose is only logged, and the loop goes on
            // with the next device.
            foreach (IDisposable d in new IDisposable[] { PressureController, TemperatureGrabber, BarcodeReader, Microscope, VideoFeed, Bot })
            {
                try
                {
                    d.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Error("Error while stopping " + d.GetType().Name, ex);
                }
            }
        }

        /// <summary>
        /// Shared by the Ensure methods: a false condition throws InvalidOperationException with
        /// the given message.
        /// </summary>
        private static void Ensure(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }

        /// <summary>
        /// The flag is set before the status turns running.
        /// </summary>
        private static void Ready(DeviceStatus status, Action setReady)
        {
            setReady();
            status.State = ComponentState.Running;
        }

        /// <summary>
        /// Disposal comes last, so flag and status are already reset even if dispose throws.
        /// </summary>
        private static void Stop(DeviceStatus status, Action setNotReady, Action dispose)
        {
            setNotReady();
            status.State = ComponentState.Waiting;
            dispose();
        }

        /// <summary>
        /// Runtime errors are labelled with the status's device name.
        /// </summary>
        private static Action<Exception> ErrorReporter(DeviceStatus status) =>
            ex => status.AddMessage(StatusError.RuntimeError(status.DeviceName, ex));

        /// <summary>
        /// Warnings carry the exception's message along with the exception itself.
        /// </summary>
        private static Action<Exception> WarningReporter(DeviceStatus status) =>
            ex => status.AddMessage(new StatusError(MessageType.Warning, ex.Message, ex));

        /// <summary>
        /// Configuration problems arrive as text and are posted as configuration warnings.
        /// </summary>
        private static Action<string> ConfigurationReporter(DeviceStatus status) =>
            text => status.AddMessage(ExtendedStatusMessage.ConfigurationError(text, MessageType.Warning));
    }
}
