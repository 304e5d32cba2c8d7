using Telvanex.Actions;
using Telvanex.Controls.Dialogs;
using Telvanex.Controls;
using Telvanex.Shared.Exceptions;
using Telvanex.StatusManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;

namespace Telvanex.Initialization
{
    /// <summary>
    /// Handles initializing required framework components in a
    /// defined order and in a multithreaded manner, allowing for fast
    /// and still defined initialization.
    /// </summary>
    public class InitializationManager
    {
        /// <summary>
        /// Resources which are relevant for initialization
        /// </summary>
        [Flags]
        public enum Resources { 
            /// <summary>
            /// Each value is one bit, so a dependency set is the OR of several resources, for
            /// example Settings | DevBot = 6.
            /// </summary>
            None = 0,
            WPF = 1,
            Settings = 2,
            DevBot = 4,
            DevCamera = 8,
            DevMicroscope = 16,
            DevTemperatureController = 32,
            DevPressure = 64,
            DevBarcode = 128,
            VideoPipeline = 256,
            DeviceInitDlg = 512,
            SysInitDlg = 1024,
            InitClasses = 2048,
            SysInfoCtrl = 4096,
            StageDragging = 8192,
            CamSwitcher = 16384,
            CoordinateSystems = 32768,
            QuickAdjuster = 65536,
            LoadSubstrate = 131072,
        };

        readonly StatusManagerVM messagePublisher;
        readonly InitializationGraph initGraph;

        /// <summary>
        /// Creates an initialization manager.
        /// 
        /// The initialization itself can be executed multithreaded.
        /// </summary>
        public InitializationManager(StatusManagerVM messagePublisher)
        {
            this.messagePublisher = messagePublisher;
            InitializingDevices = new ObservableCollection<string>();
            initGraph = new InitializationGraph();
        }

        /// <summary>
        /// List of device names whose initialization is still pending.
        /// </summary>
        public ObservableCollection<string> InitializingDevices { get; }

        /// <summary>
        /// Registers a component and its individual dependencies.
        /// </summary>
        /// <param name="uiName">The human-readable name for the component to display when initializing</param>
        /// <param name="resource">The identifier for the initialization</param>
        /// <param name="dependencies">The dependency list</param>
        public void Register(string uiName, Resources resource, Resources dependencies, Action initialize, Action shutdown,
            bool showProgressInUI, bool allowRetry)
        {
            // The same callback is used for both "init finished" and "shutdown finished". Nodes
            // that do not show progress get null, so their callbacks are skipped.
            var updateInitList = showProgressInUI ? (Action<InitializationNode>)RemoveFromPendingList : null;
            initGraph.Add(new InitializationNode(uiName, resource, dependencies, initialize, shutdown, updateInitList, HandleException, 
                updateInitList, showProgressInUI, allowRetry));
        }

        public void Register(DeviceStatus deviceStatus, Resources resource, Resources dependencies, Action initialize, Action shutdown, bool showProgressInUI, bool allowRetry)
        {
            var updateInitList = showProgressInUI ? (Action<InitializationNode>)RemoveFromPendingList : null;
            initGraph.Add(new InitializationNode(deviceStatus, resource, dependencies, initialize, shutdown, updateInitList, HandleException,
                updateInitList, showProgressInUI, allowRetry));
        }

        /// <summary>
        /// Asynchronously executes the initialization in multiple threads, still respecting
        /// the dependency order. 
        /// 
        /// This call is non-blocking.
        /// </summary>
        public void BeginInitialize()
        {
            // The pending list is filled before any work is queued. Removals happen later and on
            // other threads, and both go through the dispatcher, so an add always comes before its
            // matching remove.
            foreach (var n in initGraph.Nodes.Where(n => n.ShowProgressInUI))
            {
                AddToPendingList(n);
            }

            initGraph.BeginInitialize();
        }

        /// <summary>
        /// Asynchronously executes the shutdown in multiple threads, still respecting
        /// the dependency order. 
        /// 
        /// This call is non-blocking.
        /// </summary>
        public void BeginShutdown()
        {
            // Only nodes that are fully initialized are listed, because only they report that
            // their shutdown has finished.
            foreach (var n in initGraph.Nodes.Where(n => n.ShowProgressInUI && n.State == InitializationNode.InitState.Initialized))
            {
                AddToPendingList(n);
            }

            initGraph.BeginShutdown();
        }

        /// <summary>
        /// Checks whether the given resource has already been initialized
        /// </summary>
        public bool IsInitialized(Resources r)
        {
            return initGraph.IsInitialized(r);
        }

        /// <summary>
        /// This is called on the pool thread that ran the node. Anything that touches the UI is
        /// dispatched to Application.Current.
        /// </summary>
        private void HandleException(InitializationNode i, Exception ex, string message)
        {
            try
            {
                StatusAction[]? a = null;
                if (i.AllowInitRetry)
                    a = new StatusAction[] { new DelegateStatusAction("Retry", "retry initialization", msg =>
                    {
                        Reinitialize(i, msg);
                    })};

                IStatusMessageContainer? deviceContainer = i.DeviceStatus;
                // Device nodes post to their own status container. All other nodes post to the
                // global publisher, with the node's name put in front of the message.
                var statusPublisher = deviceContainer ?? messagePublisher;
                StatusMessage err = i.DeviceStatus != null
                    ? new StatusError(MessageType.Error, message, ex, false, a)
                    : new StatusError(MessageType.Error, i.UIName + ": "+ message, ex, false, a);

                statusPublisher?.AddMessage(err);

                ActionHelper.Dispatch(Application.Current, () =>
                {
                    // Only a device in the Fatal state ends the application. That happens after
                    // the user closes the dialog.
                    if (i.DeviceStatus?.State == ComponentState.Fatal)
                    {
                        // A fatal error has occurred, so we force exit after showing the user error msg.
                        if (ex is BotException botEx) // Specialize the msg if this is a bot exception with an error code.
                        {
                            CustomMessageBox.Show("Fatal error", ex.StackTrace ?? "No stack trace available.",
                                   $"Error code: {botEx.ErrorCode}. CAPA could not connect to the Controller. Try following the instructions on: {Environment.LinkToCapaManual}/troubleshooting/TS_tips/#timeoutErr",
                                   MessageBoxButton.OK, CustomMessageBoxImage.Error, "Exit");
                        }
                        else
                        {
                            CustomMessageBox.Show("Fatal error", ex.StackTrace ?? "No stack trace available.", ex.Message ?? "An unknown error occurred.", MessageBoxButton.OK, CustomMessageBoxImage.Error, "Exit");
                        }
                        
                        // Application.Current can be null while the application is closing.
                        Application.Current?.Shutdown();
                    }
                });
            }
            catch (Exception ex2)
            {
                // this should never happen, but if it does, we haven't done our part correctly.
                // therefore, we mustn't fail if the classes have not been initialized yet.
                if(messagePublisher != null)
                    messagePublisher.AddMessage(new StatusError(MessageType.Error, "An error occurred while handling another exception.", ex2, false, Array.Empty<StatusAction>()));
            }
        }

        private void Reinitialize(InitializationNode i, StatusMessage msg)
        {
            // confirm the error
            msg.Close(true);

            initGraph.BeginReinitializeNode(i);
        }

        private void AddToPendingList(InitializationNode i)
        {
            ActionHelper.Dispatch(Application.Current, () =>
            {
                // ObservableCollection is bound to the UI, so it is changed only on the dispatcher
                // thread.
                InitializingDevices.Add(i.UIName);
            });
        }

        private void RemoveFromPendingList(InitializationNode i)
        {
            ActionHelper.Dispatch(Application.Current, () =>
            {
                // Remove uses the name, so if two nodes share a UIName, only one entry is removed
                // each time.
                InitializingDevices.Remove(i.UIName);
            });
        }
    }
}
