/*
 * Runs a camera time-lapse. Start derives the image count from the two time settings, creates a
 * timestamped sub-folder and loops, waiting one interval between shots and storing each frame on a
 * pool thread. StopCmd cancels the shared CancellationTokenSource, which ends the waiting delay.
 * IsRunning is reset in finally, so every run, however it ends, re-enables Start. LoadSettings
 * swaps in the loaded settings object, and Edit changes one value, persists it and notifies the
 * bound text.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using log4net;
using Telvanex.Base.Commands;
using Telvanex.Settings;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Tools.IontipFlowMonitoring
{
    /// <summary>
    /// Time-lapse of the iontip: stores the current camera frame as PNG in a new sub-folder of
    /// OutputFolderPath, one at the start and one after each TimeBetweenIntervals, until
    /// TotalTimelapse has passed or the user stops it.
    /// </summary>
    public class IontipFlowMonitoringVM : INotifyPropertyChanged
    {
        private static readonly ILog logger = LogFactory.GetLogger(typeof(IontipFlowMonitoringVM));
        private readonly Environment env;
        private IontipFlowMonitoringSettings settings = new IontipFlowMonitoringSettings();
        private CancellationTokenSource cancellation;
        private bool isRunning;
        private string progress = string.Empty;

        public IontipFlowMonitoringVM(Environment env)
        {
            this.env = env;
            StartCmd = new DelegateCmdNoParam(Start);
            // Before the first Start, cancellation is null and Stop does nothing. A stop is only
            // noticed at the next Task.Delay, so a frame that is being stored still completes.
            StopCmd = new DelegateCmdNoParam(() => cancellation?.Cancel());
            EditOutputFolderPathCmd = new DelegateCmdNoParam(() => Edit(OutputFolderPath, v => settings.OutputFolderPath = v, nameof(OutputFolderPath)));
            // A string that Time.FromUnitString cannot parse throws inside Edit, where it is
            // logged and the setting is left unchanged.
            EditTimeBetweenIntervalsCmd = new DelegateCmdNoParam(() => Edit(TimeBetweenIntervals, v => settings.TimeBetweenIntervals = Time.FromUnitString(v), nameof(TimeBetweenIntervals)));
            EditTotalTimelapseCmd = new DelegateCmdNoParam(() => Edit(TotalTimelapse, v => settings.TotalTimelapse = Time.FromUnitString(v), nameof(TotalTimelapse)));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand StartCmd { get; }
        public ICommand StopCmd { get; }
        public ICommand EditOutputFolderPathCmd { get; }
        public ICommand EditTimeBetweenIntervalsCmd { get; }
        public ICommand EditTotalTimelapseCmd { get; }

        public string OutputFolderPath => settings.OutputFolderPath;
        public string TimeBetweenIntervals => settings.TimeBetweenIntervals.ToUnitString();
        public string TotalTimelapse => settings.TotalTimelapse.ToUnitString();

        public bool IsRunning
        {
            get => isRunning;
            // IsNotRunning is derived from the same field, so it is notified as well.
            private set { isRunning = value; NotifyPropertyChanged(); NotifyPropertyChanged(nameof(IsNotRunning)); }
        }

        public bool IsNotRunning => !isRunning;

        /// <summary>Images stored so far out of the planned number, e.g. "3 / 61".</summary>
        public string Progress
        {
            get => progress;
            private set { progress = value; NotifyPropertyChanged(); }
        }

        /// <summary>Takes the settings the settings handler loaded.</summary>
        public void LoadSettings()
        {
            // When no settings were loaded, the current object and its values are kept.
            settings = env.Settings.IontipFlowMonitoringSettings ?? settings;
            NotifyPropertyChanged(nameof(OutputFolderPath));
            NotifyPropertyChanged(nameof(TimeBetweenIntervals));
            NotifyPropertyChanged(nameof(TotalTimelapse));
        }

        /// <summary>
        /// Asks for a new value; one that cannot be read leaves the setting as it was. Changes are persisted.
        /// </summary>
        private void Edit(string current, Action<string> apply, string propertyName)
        {
            var window = new EditParameterWindow(current);
            // Both a cancelled dialog (false) and a closed one (null) change nothing.
            if (window.ShowDialog() != true)
                return;
            try
            {
                apply(window.ParameterValue);
            }
            catch (Exception ex)
            {
                logger.Warn($"'{window.ParameterValue}' is not a valid value for {propertyName}", ex);
                return;
            }
            // Persist is reached only after apply succeeded.
            env.Settings.Persist();
            NotifyPropertyChanged(propertyName);
        }

        private async void Start()
        {
            // IsRunning is set before the first await, so a second click during a run returns
            // here.
            if (IsRunning)
                return;

            double interval = settings.TimeBetweenIntervals.ToMilliseconds();
            // A 30 s interval over 30 min gives 1800000 / 30000 + 1 = 61 images, and 100 s over 30
            // s truncates to 3 + 1 = 4. An interval of zero or less stores a single image.
            int images = interval > 0 ? (int)(settings.TotalTimelapse.ToMilliseconds() / interval) + 1 : 1;
            // The name has one-second resolution; CreateDirectory does not fail if the folder
            // exists.
            string folder = Path.Combine(settings.OutputFolderPath, "IontipFlow_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            cancellation = new CancellationTokenSource();
            IsRunning = true;
            try
            {
                Directory.CreateDirectory(folder);
                for (int i = 0; i < images; i++)
                {
                    // The first frame is taken at once, without waiting.
                    if (i > 0)
                        await Task.Delay(TimeSpan.FromMilliseconds(interval), cancellation.Token);
                    // The lambda captures the loop variable, and it is awaited before i++ runs, so
                    // it stores this iteration's number.
                    await Task.Run(() => env.InstrumentController.StoreCurrentFrameAsPng(folder, $"Iontip_{i:D4}"));
                    Progress = $"{i + 1} / {images}";
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, such as creating the folder or storing a frame, ends the run
                // at that point.
                logger.Error("Iontip flow monitoring stopped", ex);
            }
            finally
            {
                // Progress keeps the last count after a stop or an error.
                IsRunning = false;
            }
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
