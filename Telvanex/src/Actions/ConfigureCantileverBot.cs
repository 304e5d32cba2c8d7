/*
 * Lets the operator pick the probe (cantilever) to mount, by barcode scan or manual entry, then
 * applies the choice to the bot's active cantilever and the cantilever settings. PrepareUI builds
 * or reuses the view model and wires its events. StartStopScanBarcode runs ScanBarcodeTask on a
 * worker thread, which feeds parsed barcodes back to the view model. PerformAction copies the
 * selection, optionally stores the probe image as a result, and waits for any running scan.
 * ResetUI unwires the events and signals the scan to stop. scanCancelEvent is shared by the UI
 * thread and the scan task, both to stop a pending read and to end the scan loop.
 */
using System;
using Telvanex.Actions.MountCantilever;
using Telvanex.Data;
using Telvanex.DataManager;
using Telvanex.Devices;
using Telvanex.Drivers;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telvanex.Shared;
using log4net;
using System.Windows;

namespace Telvanex.Actions
{
    /// <summary>
    /// Repeatable action; each run goes PrepareUI, PerformAction, ResetUI.
    /// </summary>
    class ConfigureCantileverBot : ActionBase
    {
        /// <summary>
        /// Kept across repeated runs, so the view model's state survives from one run to the next.
        /// </summary>
        private ConfigureCantileverVM vm;

        private BarcodeReader reader;
        /// <summary>
        /// The worker running ScanBarcodeTask; null until the first scan request.
        /// </summary>
        private Task scanTask;
        /// <summary>
        /// Signalled to cancel a pending AwaitBarcode and end the scan loop. Created in PrepareUI
        /// and disposed and nulled in ResetUI.
        /// </summary>
        private ManualResetEvent scanCancelEvent;

        private readonly ILog logger;        

        internal ConfigureCantileverBot() : base("Configure Probe")
        {
            logger = LogFactory.GetLogger(typeof(ConfigureCantileverBot));
            // The OK button starts enabled; the view model can toggle it later through
            // OkButtonAvailableOrNot.
            IsRepeatable = true;
            IsOkButtonEnabled = true;
        }

        protected override void PrepareUI(Environment e)
        {
            base.PrepareUI(e);

            // Checks that the bot is present before its cantilever list and lookup delegates are
            // handed to the view model.
            e.DeviceManager.EnsureBotIsPresent();

            reader = e.DeviceManager.BarcodeReader;
            scanCancelEvent = new ManualResetEvent(false);

            // Built only on the first run; later runs reuse the same instance and only get the
            // error state and status text cleared below.
            vm = vm ?? new ConfigureCantileverVM(
                reader,
                e.DeviceManager.IsBarcodeReaderReady,
                e.DeviceManager.Bot.GetCantileverList,
                e.DeviceManager.Bot.GetCantilever,
                e.Settings.CantileverSettings,
                e.EnvironmentModel.PrintPropertiesStore,
                e.ProductionDatabaseCaller
                );
            
            vm.HasError = false;
            vm.CurrentState = "";
            Description = new ConfigureCantileverDescription() { DataContext = vm };
            // These handlers are attached on every PrepareUI and detached in ResetUI.
            vm.ScanBarcodeRequest += StartStopScanBarcode;
            vm.OkButtonAvailabilityAction += OkButtonAvailableOrNot;

            // Starts in scan mode when the reader is ready and falls back to manual entry
            // otherwise.
            if (e.DeviceManager.IsBarcodeReaderReady)
                vm.UseBarcodeReader = true;
            else
                vm.UseManualInput = true;
        }

        /// <summary>
        /// Handler for the view model's OkButtonAvailabilityAction; passes its flag to the action's
        /// OK button.
        /// </summary>
        private void OkButtonAvailableOrNot(bool value)
        {
            IsOkButtonEnabled = value;
        }

        protected override void PerformAction(Environment e)
        {
            if (vm.SelectedAfmCantilever == null)
                throw new Exception("Probe was not defined.");

            var properties = vm.SelectedAfmCantilever;
            var bot = e.DeviceManager.Bot;

            // Width, length and type are copied only when present, so a selection that lacks one
            // keeps the active cantilever's earlier value.
            if (properties.Width?.QuantifiedValue != null)
                bot.ActiveCantilever.CantileverWidth = properties.Width.QuantifiedValue;

            if (properties.Length?.QuantifiedValue != null)
                bot.ActiveCantilever.CantileverLength = properties.Length.QuantifiedValue;

            if (!string.IsNullOrWhiteSpace(properties.Type?.Value))
                bot.ActiveCantilever.Type = properties.Type.Value;
            
            e.Settings.CantileverSettings.IontipID = properties.IontipID.Value;
            e.Settings.CantileverSettings.LanlefenSerialNumber = properties.LanlefenSerialNumber.Value;

            if (vm.HasImage)
            {
                SaveCantileverImage(e.EnvironmentModel.DataManager);
            }

            // If a scan is still running, this shows a status view and blocks until the scan task
            // ends.
            if (scanTask != null && !scanTask.IsCompleted)
            {
                // The description is a WPF control, so it is created on the UI thread through the
                // dispatcher.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Description = new DefaultDescription() { DataContext = this };
                });
                CurrentState = "Shutting down the reader...";
                scanTask.Wait();
                CurrentState = string.Empty;
            }
        }

        protected override void ResetUI(Environment e)
        {
            // A null event means PrepareUI has not run since the last reset, so a repeated ResetUI
            // does nothing.
            if (scanCancelEvent == null) return;
            if (vm == null) return;
            vm.ScanBarcodeRequest -= StartStopScanBarcode;
            vm.OkButtonAvailabilityAction -= OkButtonAvailableOrNot;
            // Signals the scan loop to stop before the event is disposed.
            StartStopScanBarcode(false);
            scanCancelEvent.Dispose();

            base.ResetUI(e);
            // Also ends the scan loop's while condition if the task is still running.
            scanCancelEvent = null;
        }

        /// <summary>
        /// Stores the probe image with metadata as one result. The metadata lists each title and
        /// value of the selected cantilever's properties, followed by each name and inner text of
        /// the cantilever meta properties.
        /// </summary>
        private void SaveCantileverImage(DataManager.DataManager dataManager)
        {
            byte[] pngData = null;

            // The image belongs to the view model, so it is read and converted on the UI thread;
            // pngData is captured by the closure.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var bitmapSource = vm.CantileverImage;
                pngData = WpfImageToRawBitmapConverter.Convert(bitmapSource);
            });

            var swWrapper = new SWResultWrapper(){PngImage = pngData};
            var tuples = new List<Tuple<string, string>>();

            foreach (var quantifiedValue in vm.SelectedAfmCantilever)
            {
                tuples.Add(new Tuple<string, string>(quantifiedValue.Title, quantifiedValue.Value));
            }
            foreach (var metaProperty in vm.CantileverMetaProperties)
            {
                tuples.Add(new Tuple<string, string>(metaProperty.Name, metaProperty.InnerText));
            }

            dataManager.AddResult(swWrapper, Data.Results.MetaDataHelper.ToResultMetaData("CantileverData", tuples));
        }

        /// <summary>
        /// Handler for the view model's scan request: true starts a scan and false signals the
        /// running scan to stop.
        /// </summary>
        private void StartStopScanBarcode(bool doScanBarcode)
        {
            if (doScanBarcode)
            {
                Thread.Sleep(150);
                if (scanTask != null)
                {
                    if (!scanTask.IsCompleted)
                    {
                        // A second start request while a scan is running cancels the current scan
                        // through the shared event.
                        MessageBox.Show("A barcode scan is already in progress. Please wait for it to complete before starting a new scan.", "Scan In Progress", MessageBoxButton.OK, MessageBoxImage.Information);
                        scanCancelEvent.Set(); // Cancel the current scan
                        while (scanTask != null && !scanTask.IsCompleted)
                        {
                            if (scanTask != null && scanTask.IsCompleted)
                            {
                                scanTask.Dispose();
                                scanTask = null;
                            }
                        }
                    }
                }

                // The event is reset before the new task starts; otherwise the new scan would see
                // a stale cancel signal and exit.
                scanCancelEvent.Reset();
                scanTask = Task.Factory.StartNew(ScanBarcodeTask);
            }
            else
            {
                scanCancelEvent.Set();
            }
        }

        /// <summary>
        /// Loops until one barcode is parsed, the reader throws, or the cancel event is signalled.
        /// A read that returns null, or bytes that CantileverBarcodeV1 rejects, leads to another
        /// read, unless the event was set in the meantime.
        /// </summary>
        private void ScanBarcodeTask()
        {
            IEnumerable<byte> data = null;

            while (scanCancelEvent != null) {
              
                try
                {
                    data = reader.AwaitBarcode(scanCancelEvent);
                }
                catch (Exception e)
                {
                    logger.Warn("An error occurred while waiting for the barcode.", e);
                    vm.HasError = true;
                    vm.CurrentState = "The barcode scanner failed. Retry the workflow please";
                    // A reader failure ends the scan; the user is asked to retry the workflow.
                    break;
                }

                if (data != null)
                {
                    try
                    {
                        CantileverBarcodeV1 cantileverBarcode = new CantileverBarcodeV1(data);
                        vm.OnBarcodeScanned(cantileverBarcode);
                        break;
                    }
                    catch (Exception e)
                    {
                        // The raw bytes are logged as a comma-separated list; the loop keeps
                        // waiting for another scan.
                        logger.Info($"The barcode read by the scanner '(binary)  {string.Join(",", data.ToArray())}' could not be interpreted.", e);
                        vm.HasError = true;
                        vm.CurrentState = "Invalid barcode.";
                    }
                }

                //shutdown. Exit scan thread.
                if (scanCancelEvent != null && scanCancelEvent.WaitOne(0))
                {
                    // WaitOne(0) polls the event without blocking.
                    return;
                }
            }
        }
    }
}
