/*
 * Main application window. On load it binds to the Environment in its DataContext, hooks up the
 * modal dialog overlay and number pad, creates the result folder and starts live mode. A window
 * message hook reacts to device changes by adding or removing the potentiostat tool. Closing is
 * intercepted and cancelled, then either a retract-or-park dialog or a background shutdown starts;
 * the window really closes only when Close is called again from ShowCloseDialog or FinishShutdown.
 * Key, wheel and focus handlers drive the quick adjust tool, and small view models for scripts and
 * settings follow.
 */
using Telvanex.Base.Controls;
using Telvanex.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Devices;
using Telvanex.Shared.Logging;
using Telvanex.Settings;
using Telvanex.StatusManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PalmSens.Comm;
using System.Windows.Interop;
using System.ComponentModel;
using System.Configuration.Internal;
using System.Threading.Tasks;
using System.Threading;
using Telvanex.Tools;

namespace Telvanex
{

    //MAIN WINDOW

    public partial class MainWindow : Window
    {
        /// <summary>
        /// At most one console window is kept; null means none is open, and ConsoleWindow_Closed
        /// resets it.
        /// </summary>
        private Window consoleWindow;
        /// <summary>
        /// At most one log viewer window is kept; null means none is open, and
        /// ShowLogViewCmd_Closed resets it.
        /// </summary>
        private Window logViewerWindow;
        /// <summary>
        /// Taken from DataContext in MainWindow_Loaded; the USB handlers and ShowCloseDialog read
        /// it, so they depend on Loaded having run.
        /// </summary>
        private Environment env;
        /// <summary>
        /// Icon resources loaded in the constructor; Usb_DeviceAdded takes the potentiostat tool
        /// icon from here.
        /// </summary>
        private ResourceDictionary rsDict;

        /// <summary>
        /// Element that last opened the number pad; null means the pad is hidden.
        /// </summary>
        private FrameworkElement lastNumberPadRequester;
        /// <summary>
        /// Handed to each NumberPadVM so the pad can close itself through HideNumberPad.
        /// </summary>
        private readonly ICommand closeNumberPadCommand;
        /// <summary>
        /// Focus at the moment the pad opened, restored by HideNumberPad.
        /// </summary>
        IInputElement lastFocusedElement;

        /// <summary>
        /// When true, do not ask the user what to do on exit and actually close the application.
        /// </summary>
        private bool userConfirmedClose;

        /// <summary>
        /// True if a dialog asking for retraction is currently open.
        /// </summary>
        private bool closeConfirmationPending;

        /// <summary>
        /// True while the close process is being processed
        /// </summary>
        private bool shutdownInProgress;

        public MainWindow()
        {
            InitializeComponent();

            closeNumberPadCommand = new DelegateCommand((obj) => HideNumberPad());
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;

            rsDict = LoadResources("/Resources/Icons.xaml");
        }

        private void OnRequestNumberPad(object sender, RoutedEventArgs e)
        {
            // Only NumberPadRequestArgs carry the value to edit and the requesting element; other
            // routed events are ignored and left unhandled.
            if (e is not NumberPadRequestArgs args) return;

            // Focus is saved before the pad can take it, so it can be put back when the pad
            // closes.
            lastFocusedElement = FocusManager.GetFocusedElement(this);

            lastNumberPadRequester = args.Sender;
            numberPad.Visibility = Visibility.Visible;
            numberPad.DataContext = new NumberPadVM(args.QuantifiedValue, closeNumberPadCommand);
            e.Handled = true;
        }

        /// <summary>
        /// Joins the window to the environment and starts the live mode. The WPF resource is
        /// registered here because the init steps that show dialogs wait for it.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // DataContext must be an Environment; any other type makes this cast throw.
            env = (Environment)DataContext;
            // Dialog content is added to and removed from the overlay grid, with this window's
            // Dispatcher used for the UI thread.
            ModalDialogManager.GetInstance().RegisterPresentationUI(c => modalContentOverlay.Children.Add(c), c => modalContentOverlay.Children.Remove(c), Dispatcher);
            NumberPadManager.AddRequestNumberPadHandler(this, OnRequestNumberPad);
            toolPanels.ItemsSource = env.ToolPool.ToolPanels;
            statusBar.DataContext = env.StatusManager;
            // The result store (XML files) lives in %LocalAppData%\Telvanex\CAPA\DB.
            var dbFolder = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Telvanex", "CAPA", "DB");
            // CreateDirectory does nothing when the folder already exists, so this runs on every
            // start without error.
            System.IO.Directory.CreateDirectory(dbFolder);
            env.SetDataAccess(new Data.DBConnector(dbFolder, false));
            // Subscribed before live mode starts, so a later shutdown reaches FinishShutdown.
            env.ShutdownFinished += FinishShutdown;
            // Both delegates are empty, so this entry performs no work of its own.
            env.InitManager.Register("_internal_wpf", Initialization.InitializationManager.Resources.WPF, Initialization.InitializationManager.Resources.None, () => { }, () => { });
            // Started last, after data access, the shutdown handler and the WPF resource entry are
            // in place.
            env.StartLiveMode();
        }

        /// <summary>
        /// The hook needs a window handle, which exists only once the source is initialized, so it
        /// is installed here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (source != null)
            {
                var wndHandle = source.Handle;
                source.AddHook(HwndHandler);
                // Registers this handle for USB device notifications, which then arrive as window
                // messages in HwndHandler.
                UsbNotification.RegisterUsbDeviceNotification(wndHandle);
            }
        }

        /// <summary>
        /// Passes the device change message to the add or remove handler according to wparam; every
        /// other message is left alone.
        /// </summary>
        private IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == 0x0219)
            {
                switch ((int)wparam)
                {
                    case 0x8000:
                        Usb_DeviceAdded();
                        break;
                    case 0x8004:
                        Usb_DeviceRemoved();
                        break;
                }
            }
            // handled stays false so WPF and any other hooks still process every message, the
            // device messages included.
            handled = false;
            return IntPtr.Zero;
        }

        private void Usb_DeviceRemoved()
        {
            // Acts only if a potentiostat was present and is no longer connected, so removing
            // other USB devices changes nothing.
            if(!env.PotentiostatVM.CheckIfPotentiostatIsConnected() && env.PotentiostatVM.IsPotentiostatPresent == true)
            {
                env.ToolPool.GetTool<PotentiostatUtensil>().Hide();
                env.PotentiostatVM.CurrentStatus = (ReadingStatus)(-1);
                // The index only advances when nothing is removed, because RemoveAt shifts the
                // next item into position i; with tools [A, P, P, B], i stays at 1 while both P
                // entries go, then moves on to B.
                for (int i = 0; i < env.ToolBarVM.AvailableTools.Count;)
                {
                    if (env.ToolBarVM.AvailableTools[i].GetType() == typeof(PotentiostatUtensil))
                    {
                        env.ToolBarVM.AvailableTools.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }

                env.PotentiostatVM.IsPotentiostatPresent = false;
                env.ToolPool.UnregisterByType(typeof(PotentiostatUtensil));
                
                // No warning status message is added once shutdown has begun or finished.
                if (env.LiveMode != LiveModeState.ShutDown && env.LiveMode != LiveModeState.ShuttingDown)
                        env.StatusManager.AddMessage(new StatusMessage(MessageType.Warning, "The potentiostat is disconnected", false));
                env.EnvironmentModel.SystemInfoReporter.RemovePotentiostatStatusInfos();
            }
        }

        private void Usb_DeviceAdded()
        {
            // A new view model is built only while no potentiostat is connected; its
            // IsPotentiostatPresent then decides whether the tool is added.
            if (!env.PotentiostatVM.CheckIfPotentiostatIsConnected())
            {
                var oscilloscopeModel = new OscilloscopeModel(env.samplingFrequency);
                // Replaces the view model held by env, reading the global settings document and
                // path.
                env.PotentiostatVM = new PotentiostatToolVM(env.Settings.GetGlobalSettingsDocument(), env.Settings.GetGlobalSettingsPath(), oscilloscopeModel, env.EnvironmentModel);
                if (env.PotentiostatVM.IsPotentiostatPresent)
                {
                    // The tool icon is a 30 by 35 canvas holding the iconThunderG geometry from
                    // Icons.xaml.
                    Canvas canvas = new Canvas { Children = { new Path() { Data = rsDict["iconThunderG"] as Geometry } }, Height = 35, Width = 30 };

                    var potentiostatUtensil = new PotentiostatUtensil(env.ToolPool, env.PotentiostatVM, oscilloscopeModel, canvas);
                    // The same utensil goes into the tool pool and the toolbar, the two places
                    // Usb_DeviceRemoved later removes it from.
                    env.ToolPool.Register(potentiostatUtensil);
                    env.ToolBarVM.Register(potentiostatUtensil);
                    env.EnvironmentModel.SystemInfoReporter.AddPotentiostatStatusInfos();
                    // Current and potential updates from the new view model are forwarded to the
                    // SystemInfoReporter.
                    env.PotentiostatVM.CurrentValueChanged += env.EnvironmentModel.SystemInfoReporter.UpdateCurrentValue;
                    env.PotentiostatVM.PotentialValueChanged += env.EnvironmentModel.SystemInfoReporter.UpdatePotentialValue;
                }
            }
        }

        /// <summary>
        /// Preview events fire before child controls handle the touch or click, so any contact in
        /// the grid can dismiss the pad.
        /// </summary>
        private void Grid_PreviewTouchDown(object sender, TouchEventArgs e) { CheckNumberPadVisibility(e.Source); }
        private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) { CheckNumberPadVisibility(e.Source); }

        /// <summary>
        /// Hides the pad only when it is open and the contact came from neither the requesting
        /// element nor the pad itself.
        /// </summary>
        private void CheckNumberPadVisibility(object contactSource)
        {
            if (lastNumberPadRequester == null) return;
            if (lastNumberPadRequester == contactSource) return;
            if (numberPad == contactSource) return;

            HideNumberPad();
        }

        private void HideNumberPad()
        {
            // Clearing the requester marks the pad hidden for CheckNumberPadVisibility; focus goes
            // back to the element saved in OnRequestNumberPad.
            lastNumberPadRequester = null;
            numberPad.DataContext = null;
            numberPad.Visibility = Visibility.Collapsed;
            FocusManager.SetFocusedElement(this, lastFocusedElement);
        }


        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While the retract dialog is open, every further close attempt is cancelled.
            if (closeConfirmationPending)
            {
                e.Cancel = true;
                return;
            }

            // Reads the environment from sender rather than the env field; when it is null the
            // close goes ahead uncancelled.
            Environment env = (Environment)((MainWindow)sender).DataContext;
            if (env == null) return;

            switch (env.LiveMode)
            {
                // Close during initialisation is possible, but should basically never happen. Does not attempt to shut the bot down properly.
                case LiveModeState.None:
                case LiveModeState.Starting:
                case LiveModeState.ShutDown:
                    break;
                case LiveModeState.ShuttingDown:
                    // Currently in the process of shutting down. We should not reach here since the close must have been cancelled again.
                    e.Cancel = true;
                    break;
                default:
                    // Check if Bot is doing sth. If so, ask how to proceed.                
                    DeviceManager dm = env.DeviceManager;
                    // Retraction is only asked about when the bot is ready and running a script.
                    bool needsRetraction = dm.IsBotReady && dm.Bot.IsInScripting();

                    // After the user answers, ShowCloseDialog sets this flag and calls Close
                    // again, so the second pass skips the dialog.
                    if (userConfirmedClose)
                        needsRetraction = false;

                    if (needsRetraction)
                    {
                        closeConfirmationPending = true;
                        // ShowCloseDialog blocks until the dialog returns and then waits for
                        // withdrawal, so it runs on a thread-pool thread.
                        System.Threading.ThreadPool.QueueUserWorkItem((c) =>
                        {
                            ShowCloseDialog(dm, env.Settings.SystemSettings);
                        });
                    }
                    else if (!shutdownInProgress)
                    {
                        // Perfom the shutdown without blocking the main thread.
                        shutdownInProgress = true;
                        System.Threading.ThreadPool.QueueUserWorkItem((c) =>
                        {
                            env.PrepareShutdown();
                            env.InitManager.BeginShutdown();
                        });
                    }

                    // This branch always cancels; the window closes later through Close invoked
                    // from ShowCloseDialog or FinishShutdown.
                    e.Cancel = true;
                    break;
            }
        }

        /// <summary>
        /// Runs off the UI thread: builds the dialog on the dispatcher, waits for the modal result
        /// and, on confirmation, handles cell regulation, parking and withdrawal before closing the
        /// window.
        /// </summary>
        void ShowCloseDialog(DeviceManager dm, SystemSettings settings)
        {
            RetractOrParkOnCloseDialog closeDialog = null;
            RetractOrParkOnCloseDialogVM closeDialogVM = null;
            // Controls must be created on the UI thread, so both objects are built inside
            // Dispatcher.Invoke and kept in the locals above.
            Dispatcher.Invoke(() =>
            {
                closeDialogVM = new RetractOrParkOnCloseDialogVM(dm, settings, env.PotentiostatVM, env.StoringAndRestoringData, env.MultiUsedFunctions);
                closeDialog = new RetractOrParkOnCloseDialog
                {
                    DataContext = closeDialogVM
                };
            });
            bool ok = ModalDialogManager.GetInstance().ShowDialog("Application Exit", closeDialog, closeDialogVM);
            // Cleared whatever the answer, so after a cancelled dialog the user can try closing
            // again.
            closeConfirmationPending = false;
            if (ok)
            {
                closeDialogVM.TurnOffCellRegulationIfFlagRequiresIt();
                
                Task.Run(() => ModalDialogManager.GetInstance().ShowDialog("Application Exit", closeDialog, closeDialogVM));
                
                // Parking runs before withdrawal, and Wait blocks this worker thread until
                // withdrawal ends.
                if (closeDialogVM.ShouldHeadBeParked)
                {
                    closeDialogVM.Park();
                }
                if (closeDialogVM.ShouldHeadBeWithdrawn)
                {
                    closeDialogVM.Withdraw().Wait();
                }
                userConfirmedClose = true;
                // The choice to withdraw is kept as the AutoRetractOnExit setting.
                settings.AutoRetractOnExit = closeDialogVM.ShouldHeadBeWithdrawn;
                // The bot is idle now, we can continue closing the application.
                Dispatcher.Invoke(Close);
            }
        }

        /// <summary>
        /// Called from the Bot thread when shutdown process finishes.
        /// </summary>
        internal void FinishShutdown()
        {
            shutdownInProgress = false;
            // This is called from another thread, so Close is marshalled to the window's thread.
            Dispatcher.Invoke(Close);
        }

        //LOGGING
        private void window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // F12 opens the Logs folder in Explorer; it sits beside the DB folder created in
            // MainWindow_Loaded.
            if (e.Key == Key.F12)
                System.Diagnostics.Process.Start("explorer.exe", System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Telvanex", "CAPA", "Logs"));
        }

        /// <summary>
        /// While a viewer is open the command does nothing; any exception is logged, not rethrown.
        /// </summary>
        private void ShowLogViewCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (logViewerWindow == null)
                {
                    LogViewer logViewer = new LogViewer();
                    logViewerWindow = new Window()
                    {
                        SizeToContent = SizeToContent.WidthAndHeight,
                        Title = "Log Viewer",
                        Content = logViewer
                    };

                    logViewerWindow.Closed += ShowLogViewCmd_Closed;
                    logViewerWindow.Show();
                }
            }
            catch (Exception ex)
            {
                LogFactory.GetLogger(typeof(MainWindow)).Error(ex.Message, ex);
            }
        }

        private void ShowLogViewCmd_Closed(object sender, EventArgs e)
        {
            // Unsubscribing and clearing the field let the next command create a fresh viewer.
            logViewerWindow.Closed -= this.ShowLogViewCmd_Closed;
            logViewerWindow = null;
        }

        /// <summary>
        /// Unlike the log viewer, a console that is already open is restored from minimized and
        /// focused.
        /// </summary>
        private void ConsoleCmd_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                if (consoleWindow == null)
                {
                    var console = ((Environment)DataContext).ConsoleVM;

                    // Output is cleared and the welcome text written only when a new console
                    // window is created.
                    console.ClearOutput();
                    console.WriteLine("Welcome to the maintenance console. Use at your own risk!");
                    console.WriteLine("Please close this window if opened unintentionally.");
                    console.WriteLine("");

                    ConsoleView consoleView = new ConsoleView(console);

                    consoleWindow = new Window()
                    {
                        SizeToContent = SizeToContent.WidthAndHeight,
                        Title = this.Title + " Maintenance Console",
                        Content = consoleView
                    };

                    consoleWindow.Closed += ConsoleWindow_Closed;
                    consoleWindow.Show();
                }

                consoleWindow.WindowState = WindowState.Normal;
                consoleWindow.Focus();
            }
            catch (Exception ex)
            {
                LogFactory.GetLogger(typeof(MainWindow)).Error(ex.Message, ex);
            }
        }

        private void ConsoleWindow_Closed(object sender, EventArgs e)
        {
            // Unsubscribing and clearing the field let the next command create a fresh console.
            consoleWindow.Closed -= ConsoleWindow_Closed;
            consoleWindow = null;
        }

        private void ShowQuickAdjust(bool toggleActive)
        {
            // Does nothing when the tool pool has no QuickAdjustTool.
            if (!((Environment)DataContext).ToolPool.TryGetTool<QuickAdjustTool>(out var tool)) return;
            
            // The first call shows the tool and starts watching keyboard focus so that losing it
            // hides the tool; later calls toggle the setting only when toggleActive is true.
            if (!tool.IsActive)
            {
                tool.UpdateSettings();
                tool.Show();
                IsKeyboardFocusWithinChanged += OnIsKeyboardFocusWithinChanged;
            }
            else if (toggleActive)
            {
                tool.ToggleSetting();
            }
        }
        private void HideQuickAdjust()
        {
            if (!((Environment)DataContext).ToolPool.TryGetTool<QuickAdjustTool>(out var tool)) return;

            tool.Hide();
            // Removing a handler that was never added has no effect, so this is harmless when the
            // tool was not shown.
            IsKeyboardFocusWithinChanged -= OnIsKeyboardFocusWithinChanged;
        }

        private void MainWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The Ctrl+Space key-down is swallowed so controls do not act on it; the tool is shown
            // on key-up instead.
            if (e.Key == Key.Space && e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))
            {
                e.Handled = true;
            }
        }

        private void MainWindow_OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Releasing Space with Ctrl held shows the tool or toggles its setting; Space alone is
            // ignored.
            if (e.Key == Key.Space)
            {
                if (e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))
                    ShowQuickAdjust(true);
                return;
            }

            // Releasing either Ctrl key hides the tool, unless the other Ctrl key is still held.
            if ((e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl) && !e.KeyboardDevice.Modifiers.HasFlag(ModifierKeys.Control))
                HideQuickAdjust();
        }

        private void OnIsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Hides the tool whenever keyboard focus leaves the window.
            if (e.NewValue is not bool || (bool)e.NewValue != true)
                HideQuickAdjust();
        }

        private void ToolPanels_OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Ctrl with the wheel shows the tool but never toggles its setting; the wheel event
            // itself is not handled.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                ShowQuickAdjust(false);
        }

        private static ResourceDictionary LoadResources(string relativePath)
        {
            // Setting Source loads the dictionary content right away.
            return new ResourceDictionary
            {
                Source = new Uri(relativePath, UriKind.Relative)
            };
        }



    }

    //A really simple VM's to export data easiliy through XAML

    public class ScriptsVM : System.Collections.ObjectModel.ObservableCollection<Actions.ScriptVM>
    {
        public ScriptsVM(IEnumerable<Actions.ScriptVM> s) : base(s) { }
    }

    /// <summary>
    /// Exposes the script manager's scripts as ScriptVM objects, cached until the script manager
    /// reports a change, and tracks one active script. OnChangeInActiveScript fires when the active
    /// script is replaced, or when it or one of its actions changes IsActive.
    /// </summary>
    public class ScriptManagerVM : System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        private readonly ScriptManager.ScriptManager scriptManager;
        private readonly Base.Controls.ConsoleVM console;
        private readonly Environment env;
        private Actions.ScriptVM activeScript;
        private List<Actions.ScriptVM> cachedScripts;
        public event PropertyChangedEventHandler PropertyChanged;

        public Actions.ScriptVM ActiveScript
        {
            get => activeScript;
            private set
            {
                // Handlers move from the old script and its actions to the new one, so only the
                // active script raises OnChangeInActiveScript; assigning the current script again
                // does nothing.
                if (activeScript != value)
                {
                    if (activeScript != null)
                    {
                        activeScript.PropertyChanged -= ActiveScript_PropertyChanged;
                        UnsubscribeFromActions(activeScript.Actions);
                    }

                    activeScript = value;

                    if (activeScript != null)
                    {
                        activeScript.PropertyChanged += ActiveScript_PropertyChanged;
                        SubscribeToActions(activeScript.Actions);
                    }

                    OnChangeInActiveScript?.Invoke();
                }
            }
        }

        public Action OnChangeInActiveScript { get; set; }
        public ICommand LoadWorkflowCommand { get; }

        public ScriptManagerVM(Environment env)
        {
            this.env = env;
            this.scriptManager = this.env.EnvironmentModel.ScriptManager;
            this.console = this.env.ConsoleVM;
            LoadWorkflowCommand = new DelegateCommand(TryLoadWorkflow);
            RegisterConsoleCommand();
        }

        private void RegisterConsoleCommand()
        {
            // With no script manager, neither the console command nor the ScriptsChanged handler
            // is set up; the handler is also skipped when the console rejects the command.
            if (scriptManager != null)
            {
                var cmd = new ScriptManager.ScriptManagerConsoleCommand(scriptManager, console, env.EnvironmentModel.Bot);
                if (env.ConsoleVM.TryRegister(cmd))
                {
                    scriptManager.ScriptsChanged += ScriptManager_ScriptsChanged;
                }
            }
        }

        private void SubscribeToActions(IEnumerable<Actions.ActionBase> actions)
        {
            foreach (var action in actions)
            {
                action.PropertyChanged += Action_PropertyChanged;
            }
        }

        private void UnsubscribeFromActions(IEnumerable<Actions.ActionBase> actions)
        {
            foreach (var action in actions)
            {
                action.PropertyChanged -= Action_PropertyChanged;
            }
        }

        private void Action_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Actions.ActionBase.IsActive))
            {
                OnChangeInActiveScript?.Invoke();
            }
        }

        public IEnumerable<Actions.ScriptVM> Scripts
        {
            get
            {
                // Built on first read and rebuilt after ScriptManager_ScriptsChanged clears the
                // cache.
                if (cachedScripts == null)
                {
                    RebuildScriptCache();
                }
                return cachedScripts;
            }
        }

        private void RebuildScriptCache()
        {
            // With no script manager the cache is an empty list, so Scripts never returns null.
            cachedScripts = scriptManager?.Scripts
                .Select(s => new Actions.ScriptVM(s, env, true))
                .ToList() ?? new List<Actions.ScriptVM>();
        }

        private void TryLoadWorkflow(object parameter)
        {
            if (scriptManager == null)
                return;

            Actions.ScriptVM script = null;

            // Single throws when no script or more than one script has this name.
            script = Scripts.Single(x => x.Name == parameter.ToString());

            // A running active script is never replaced here.
            if (ActiveScript != null && ActiveScript.IsActive)
                return;

            ActiveScript = script;
            NotifyPropertyChanged(nameof(ActiveScript));
        }

        internal void TryLoadWorkflowAndSpecificAction(object parameter, int actionIndex)
        {
            if (scriptManager == null)
                return;

            Actions.ScriptVM script = null;

            // Unlike TryLoadWorkflow, this replaces the active script even while it runs, then
            // selects the action at actionIndex.
            script = Scripts.Single(x => x.Name == parameter.ToString());

            ActiveScript = script;
            ActiveScript.SetSpecificActionIndex(actionIndex);
            NotifyPropertyChanged(nameof(ActiveScript));
        }

        private void ActiveScript_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Actions.ScriptVM.IsActive))
            {
                OnChangeInActiveScript?.Invoke();
            }
        }
        public Actions.ActionBase GetAction(string scriptName, int actionIndex)
        {
            // Throws when the name matches no script or several, or when actionIndex is outside
            // the script's actions.
            return Scripts
                .Single(x => x.Name == scriptName)
                .Actions
                .ElementAt(actionIndex);
        }

        private void ScriptManager_ScriptsChanged(object sender, EventArgs e)
        {
            // While the active script runs, the cache is kept and no change notice is sent.
            if (ActiveScript == null || !ActiveScript.IsActive)
            {
                // Script might be replaced
                cachedScripts = null;

                // The script manager will call this method from a different thread (from the console thread).
                // This cannot be resolved simply by using ConcurrentBag instead of List for the scripts inside ScriptManager, because the UI thread could use the ActiveScript while this thread is replacing it, leading to the same problems.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    NotifyPropertyChanged(nameof(Scripts));
                });
            }
        }

        public void Dispose()
        {
            // Removes every handler this object added: the ScriptsChanged subscription and those
            // on the active script and its actions.
            if (scriptManager != null)
            {
                scriptManager.ScriptsChanged -= ScriptManager_ScriptsChanged;
            }

            if (activeScript != null)
            {
                activeScript.PropertyChanged -= ActiveScript_PropertyChanged;
                UnsubscribeFromActions(activeScript.Actions);
            }
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class SettingsListVM : System.Collections.ObjectModel.ObservableCollection<object>
    {
        public SettingsListVM()
        {
        }
    }

}
