/*
 * Coordinates start-up and shutdown as a dependency graph of named steps, each providing one
 * Resources flag and needing a set of others. InitializationManager registers steps as
 * InitializationNode objects in an InitializationGraph, which links each node to the providers of
 * its dependencies and, once the graph has no cycles or missing providers, starts the root nodes
 * on the thread pool. A node runs only when all its dependency flags are set in the shared
 * initState, and when done it triggers its successors; shutdown walks backwards from the leaves
 * the same way. Errors reach the status UI through HandleException, which can offer a retry and
 * ends the application on a fatal device state.
 */
using Telvanex.Actions;
using Telvanex.StatusManager;
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Telvanex.Shared.Exceptions;
using Telvanex.Controls.Dialogs;


namespace Telvanex.Initialization
{
    /// <summary>
    /// Holds all nodes and the shared initState bit mask; every read or write of initState takes
    /// syncObj because nodes finish on thread-pool threads.
    /// </summary>
    internal class InitializationGraph
    {
        private readonly ILog logger = Shared.Logging.LogFactory.GetLogger(typeof(InitializationGraph));
        private readonly object syncObj = new object();
        private InitializationManager.Resources initState = InitializationManager.Resources.None;

        public List<InitializationNode> Nodes { get; } = new List<InitializationNode>();

        /// <summary>
        /// Edges come from flags: X becomes a predecessor of Y when Y's Dependencies contain X's
        /// Resource. Checking both directions against all existing nodes makes the edges
        /// independent of registration order; e.g. registering Settings (needing WPF) before WPF
        /// still links WPF to Settings once WPF is added.
        /// </summary>
        public void Add(InitializationNode newNode)
        {
            foreach (var node in Nodes)
            {
                if (node.Dependencies.HasFlag(newNode.Resource))
                {
                    node.Previous.Add(newNode);
                    newNode.Next.Add(node);
                }

                if (newNode.Dependencies.HasFlag(node.Resource))
                {
                    newNode.Previous.Add(node);
                    node.Next.Add(newNode);
                }
            }

            // A node depending on its own resource gets an edge to itself, which IsCyclic then
            // reports as a cycle.
            if (newNode.Dependencies.HasFlag(newNode.Resource))
            {
                newNode.Previous.Add(newNode);
                newNode.Next.Add(newNode);
            }


            Nodes.Add(newNode);
        }

        /// <summary>
        /// Roots have no predecessors and are where BeginInitialize starts; the list is a snapshot.
        /// </summary>
        public IEnumerable<InitializationNode> GetRootNodes()
        {
            return Nodes.Where(i => !i.Previous.Any()).ToList();
        }

        /// <summary>
        /// Leaves have no successors, so nothing still needs them and BeginShutdown starts there.
        /// </summary>
        public IEnumerable<InitializationNode> GetLeaveNodes()
        {
            return Nodes.Where(i => !i.Next.Any()).ToList();
        }

        /// <summary>
        /// A node is listed when the resources of its predecessors do not cover all of its
        /// dependency flags.
        /// </summary>
        public IEnumerable<InitializationNode> GetUnresolvableNodes()
        {
            // Predecessors are exactly the registered providers of a node's flags, so this finds
            // dependencies no node provides; e.g. Dependencies WPF | Settings with only a WPF node
            // registered ORs to WPF, which lacks Settings.
            return Nodes.Where(i => !i.Previous.Aggregate(InitializationManager.Resources.None, (acc, p) => acc | p.Resource).HasFlag(i.Dependencies)).ToList();
        }

        public bool IsValid()
        {
            return !GetUnresolvableNodes().Any() && !IsCyclic();
        }

        public bool IsCyclic()
        {
            if(Nodes.Count == 0)
            {
                return false;
            }

            // With nodes present but no roots, every node has a predecessor, which in a finite
            // graph forces a cycle.
            List<InitializationNode> roots = GetRootNodes().ToList();

            if(roots.Count == 0)
            {
                return true;
            }

            List<InitializationNode> marked = new List<InitializationNode>();
            bool noCycle = true;

            // Every node starts a walk, so a cycle that no root reaches is found too.
            for(int i = 0; i < Nodes.Count && noCycle; i++)
            {
                noCycle &= MarkNodes(Nodes[i], marked);
            }

            return !noCycle;
        }

        /// <summary>
        /// Depth-first walk where marked holds only the current path: a node is removed on the way
        /// back, so reaching it again through another branch is fine, but meeting one still on the
        /// path means a cycle and returns false.
        /// </summary>
        private bool MarkNodes(InitializationNode node, List<InitializationNode> marked)
        {
            if (marked.Contains(node))
            {
                return false;
            }

            bool noCycle = true;

            marked.Add(node);

            // The loop stops at the first cycle because noCycle turns false.
            for (int i = 0; i < node.Next.Count && noCycle; i++)
            {
                noCycle &= MarkNodes(node.Next[i], marked);
            }

            marked.Remove(node);

            return noCycle;
        }

        /// <summary>
        /// Validation runs before anything is queued, so an invalid graph throws without starting
        /// any node.
        /// </summary>
        public void BeginInitialize()
        {
            if(!IsValid())
            {
                throw new InvalidOperationException("Invalid initialization graph");
            }

            foreach (var node in GetRootNodes())
            {
                BeginInitializeNode(node);
            }
        }

        public void BeginShutdown()
        {
            if (!IsValid())
            {
                throw new InvalidOperationException("Invalid initialization graph");
            }

            foreach (var node in GetLeaveNodes())
            {
                BeginShutdownNode(node);
            }
        }

        /// <summary>
        /// The readiness check and the move to Initializing share one lock, so when several
        /// predecessors finish together and each calls this for the same successor, only one call
        /// starts it. A node whose flags are not all set stays Waiting until a later predecessor
        /// calls again.
        /// </summary>
        public void BeginInitializeNode(InitializationNode node)
        {
            bool canStart;
            lock (syncObj)
            {
                canStart = initState.HasFlag(node.Dependencies) && node.State == InitializationNode.InitState.Waiting;
                if (canStart)
                {
                    node.State = InitializationNode.InitState.Initializing;
                }
            }

            if (canStart)
            {
                logger.Debug($"Initializing {node.UIName}...");

                // Successors are triggered whether or not InitializeNode succeeded; a failed node
                // never sets its flag, so successors needing it fall to the branch below.
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    InitializeNode(node);

                    foreach (var next in node.Next)
                    {
                        BeginInitializeNode(next);
                    }
                });
            }
            else if(node.State == InitializationNode.InitState.Waiting && DidPreviousNodeFailInitialization(node))
            {
                // A node below a failed one never runs and stays Waiting, but its finished
                // callback fires and its successors are visited, so pending-list entries of the
                // blocked subtree are cleared.
                node.OnInitFinished?.Invoke(node);

                foreach (var next in node.Next)
                {
                    BeginInitializeNode(next);
                }
            }
        }

        /// <summary>
        /// Resets the node to Waiting and tries again; it starts only if its dependency flags are
        /// still set, and on success its successors are triggered as on first start.
        /// </summary>
        public void BeginReinitializeNode(InitializationNode node)
        {
            if (!node.AllowInitRetry)
            {
                throw new InvalidOperationException($"No retry allowed for node {node.UIName}");
            }

            node.State = InitializationNode.InitState.Waiting;
            BeginInitializeNode(node);
        }

        /// <summary>
        /// A node may stop only when none of its successors still hold their flag and it has
        /// reached Initialized or InitializationFailed; switching to ShuttingDown under the lock
        /// keeps two successor calls from stopping it twice.
        /// </summary>
        public void BeginShutdownNode(InitializationNode node)
        {
            bool canShutDown;
            lock (syncObj)
            {
                canShutDown = node.Next.All(n => !initState.HasFlag(n.Resource))
                    && (node.State == InitializationNode.InitState.Initialized || node.State == InitializationNode.InitState.InitializationFailed);
                if (canShutDown)
                {
                    node.State = InitializationNode.InitState.ShuttingDown;
                }
            }

            if (canShutDown)
            {
                logger.Debug($"Shutting down {node.UIName}...");

                ThreadPool.QueueUserWorkItem((state) =>
                {
                    ShutdownNode(node);

                    foreach (var prev in node.Previous)
                    {
                        BeginShutdownNode(prev);
                    }
                });
            }
            else if(node.State == InitializationNode.InitState.Waiting)
            {
                // A node left Waiting was never started, so it is not shut down; its callback
                // still fires and the walk continues to its predecessors.
                node.OnShutdownFinished?.Invoke(node);

                foreach (var prev in node.Previous)
                {
                    BeginShutdownNode(prev);
                }
            }
        }

        private void InitializeNode(InitializationNode node)
        {
            try
            {
                // The flag is set only after Initialize returns, so successors see the resource
                // once it is ready.
                node.Initialize();
                node.State = InitializationNode.InitState.Initialized;
                // SetState throws if another node already set this flag; the catch below then
                // marks this node failed.
                SetState(node.Resource);
            }
            catch (Exception ex)
            {
                node.State = InitializationNode.InitState.InitializationFailed;
                logger.Error($"Failed to initialize {node.UIName}: {ex.ToString()}");
                // For a TargetInvocationException the inner exception's message is passed on when
                // there is one.
                if (ex is TargetInvocationException tie)
                {
                    node.OnInitError?.Invoke(node, ex, tie.InnerException != null ? tie.InnerException.Message : tie.Message);
                }
                else
                {
                    node.OnInitError?.Invoke(node, ex, ex.Message);
                }
            }
            finally
            {
                // Runs on success and failure alike, which is what removes a listed node from the
                // pending list.
                node.OnInitFinished?.Invoke(node);
            }
        }

        private void ShutdownNode(InitializationNode node)
        {
            try
            {
                node.Shutdown();
                node.State = InitializationNode.InitState.Shutdown;
            }
            catch (Exception ex)
            {
                node.State = InitializationNode.InitState.ShutdownFailed;
                logger.Error($"Failed to shutdown {node.UIName}: {ex.ToString()}");
            }
            finally
            {
                // Cleared even after a failed shutdown, so predecessors waiting for this flag to
                // go away can still shut down.
                UnsetState(node.Resource);
                node.OnShutdownFinished?.Invoke(node);
            }
        }

        public bool IsInitialized(InitializationManager.Resources r)
        {
            lock (syncObj)
            {
                return initState.HasFlag(r);
            }
        }

        private void SetState(InitializationManager.Resources resource)
        {
            lock (syncObj)
            {
                if (initState.HasFlag(resource))
                {
                    throw new ArgumentException($"{resource.ToString()} has already been marked as initialized");
                }

                initState |= resource;
            }
        }

        private void UnsetState(InitializationManager.Resources resource)
        {
            lock(syncObj)
            {
                initState &= ~resource;
            }
        }
        
        /// <summary>
        /// Recurses through all ancestors; it ends because BeginInitialize has checked the graph is
        /// acyclic.
        /// </summary>
        private bool DidPreviousNodeFailInitialization(InitializationNode node)
        {
            if(node.Previous.Any(n => n.State == InitializationNode.InitState.InitializationFailed))
            {
                return true;
            }
            else
            {
                return node.Previous.Any(DidPreviousNodeFailInitialization);
            }
        }
    }

    public class InitializationManager
    {
        /// <summary>
        /// Each member is a distinct bit, so Dependencies can combine several resources with | and
        /// initState can hold all initialized ones at once.
        /// </summary>
        [Flags]
        public enum Resources { 
                              None                        = 0,
                              WPF                         = 1 << 0,
                              Settings                    = 1 << 1,

                              DevBot                      = 1 << 2,
                              DevCamera                   = 1 << 3,
                              DevMicroscope               = 1 << 4,
                              DevTemperatureController    = 1 << 5,
                              DevPressure                 = 1 << 6,
                              DevBarcode                  = 1 << 7,

                              VideoPipeline               = 1 << 8,

                              DeviceInitDlg               = 1 << 9,
                              SysInitDlg                  = 1 << 10,
                              InitClasses                 = 1 << 11,
                              SysInfoCtrl                 = 1 << 12,
                              StageDragging               = 1 << 13,
                              CamSwitcher                 = 1 << 14,
                              CoordinateSystems           = 1 << 15,
                              QuickAdjuster               = 1 << 16,
                              LoadSubstrate               = 1 << 17,
        }

        private readonly StatusManagerVM messagePublisher = null;
        private readonly InitializationGraph initGraph = null;

        /// <summary>
        /// Names of nodes with ShowProgressInUI whose current start or shutdown has not finished;
        /// changed through ActionHelper.Dispatch.
        /// </summary>
        public ObservableCollection<string> InitializingDevices { get; }

        public InitializationManager(StatusManagerVM messagePublisher)
        {
            this.messagePublisher = messagePublisher;
            this.InitializingDevices = new ObservableCollection<string>();
            this.initGraph = new InitializationGraph();
        }

        /// <summary>
        /// One onFinished callback serves as both init-finished and shutdown-finished handler, and
        /// is null unless showProgressInUI, so only listed nodes remove themselves.
        /// </summary>
        public void Register(string uiName, Resources resource, Resources dependencies, Action initialize, Action shutdown, bool showProgressInUI = false, bool allowRetry = false)
        {
            var onFinished = showProgressInUI ? new Action<InitializationNode>(RemoveFromPendingList) : null;

            initGraph.Add(new InitializationNode(uiName, resource, dependencies, initialize, shutdown, onFinished, HandleException, onFinished, showProgressInUI, allowRetry));
        }
        /// <summary>
        /// Binds the node to a DeviceStatus, whose DeviceName becomes the UI name and which
        /// receives the node's error messages.
        /// </summary>
        public void Register(DeviceStatus deviceStatus, Resources resource, Resources dependencies, Action initialize, Action shutdown, bool showProgressInUI, bool allowRetry)
        {
            var onFinished = showProgressInUI ? new Action<InitializationNode>(RemoveFromPendingList) : null;

            initGraph.Add(new InitializationNode(deviceStatus, resource, dependencies, initialize, shutdown, onFinished, HandleException, onFinished, showProgressInUI, allowRetry));
        }

        /// <summary>
        /// Pending names are added before the graph starts any node.
        /// </summary>
        public void BeginInitialize()
        {
            foreach (var node in initGraph.Nodes.Where(n => n.ShowProgressInUI))
            {
                AddToPendingList(node);
            }
            initGraph.BeginInitialize();
        }

        public void BeginShutdown()
        {
            // Only initialized nodes are listed; failed or never-run nodes still fire the
            // callback, and removing a name not present leaves the collection unchanged.
            foreach (var node in initGraph.Nodes.Where(n => n.ShowProgressInUI && n.State == InitializationNode.InitState.Initialized))
            {
                AddToPendingList(node);
            }
            initGraph.BeginShutdown();
        }

        public bool IsInitialized(Resources r)
        {
            return initGraph.IsInitialized(r);
        }

        /// <summary>
        /// Builds a StatusError, with a Retry action only for nodes allowing it, and sends it to
        /// the node's DeviceStatus if set, otherwise to the shared publisher with the node name as
        /// prefix.
        /// </summary>
        private void HandleException(InitializationNode node, Exception ex, string message)
        {
            try
            {
                StatusAction[] actions = null;

                if (node.AllowInitRetry)
                {
                    actions = new StatusAction[]
                    {
                        new DelegateStatusAction("Retry", "retry initialization", msg => Reinitialize(node, msg))
                    };
                }

                IStatusMessageContainer statusReceiver = (node.DeviceStatus ?? (IStatusMessageContainer)messagePublisher);

                StatusMessage errorMessage;
                if (node.DeviceStatus != null)
                {
                    errorMessage = new StatusError(MessageType.Error, message, ex, false, actions);
                }
                else
                {
                    errorMessage = new StatusError(MessageType.Error, node.UIName + ": " + message, ex, false, actions);
                }
                statusReceiver?.AddMessage(errorMessage);

                // A device whose state is Fatal gets a message box followed by application
                // shutdown; other errors only leave the status message.
                ActionHelper.Dispatch(Application.Current, () =>
                {
                    if (node.DeviceStatus?.State == ComponentState.Fatal)
                    {
                        if (ex is BotException be)
                            CustomMessageBox.Show("Fatal error", ex.StackTrace ?? "No stack trace available.", $"Error code: {be.ErrorCode}. CAPA could not connect to the Controller. Try following the instructions on: {Environment.LinkToCapaManual}/troubleshooting/TS_tips/#timeoutErr", MessageBoxButton.OK, CustomMessageBoxImage.Error, "Exit");
                        else
                            CustomMessageBox.Show("Fatal error", ex.StackTrace ?? "No stack trace available.", ex.Message ?? "An unknown error occurred.", MessageBoxButton.OK, CustomMessageBoxImage.Error, "Exit");

                        Application.Current?.Shutdown();
                    }
                });
            }
            catch(Exception e)
            {
                // A failure while reporting is itself reported, so it does not escape into the
                // initialization thread.
                messagePublisher?.AddMessage(new StatusError(MessageType.Error, "An error occurred while handling another exception.", e, false));
            }
        }

        /// <summary>
        /// Closes the status message holding the Retry action, then restarts the node through the
        /// graph.
        /// </summary>
        private void Reinitialize(InitializationNode node, StatusMessage msg)
        {
            msg.Close(true);
            initGraph.BeginReinitializeNode(node);
        }

        private void AddToPendingList(InitializationNode node)
        {
            ActionHelper.Dispatch(Application.Current, () =>
            {
                InitializingDevices.Add(node.UIName);
            });
        }

        private void RemoveFromPendingList(InitializationNode node)
        {
            ActionHelper.Dispatch(Application.Current, () =>
            {
                InitializingDevices.Remove(node.UIName);
            });
        }
    }

    /// <summary>
    /// One step of the graph: its actions and callbacks, the flag it provides, the flags it needs,
    /// and the Previous/Next edges filled in by InitializationGraph.Add.
    /// </summary>
    internal class InitializationNode
    {
        public enum InitState
        {
            /// <summary>
            /// Waiting is the first member, so a new node's State starts as Waiting without being
            /// set.
            /// </summary>
            Waiting,
            Initializing,
            Initialized,
            InitializationFailed,
            ShuttingDown,
            Shutdown,
            ShutdownFailed
        }

        public InitializationNode(string uiName, InitializationManager.Resources resource, InitializationManager.Resources dependencies, Action init, Action shutdown, Action<InitializationNode> onInitFinished, Action<InitializationNode, Exception, string> onInitError, Action<InitializationNode> onShutdownFinished, bool showInUIProgress, bool allowRetry)
        {
            this.UIName = uiName;
            this.Resource = resource;
            this.Dependencies = dependencies;

            this.Initialize = init;
            this.Shutdown = shutdown;
            this.OnInitFinished = onInitFinished;
            this.OnInitError = onInitError;
            this.OnShutdownFinished = onShutdownFinished;
            this.ShowProgressInUI = showInUIProgress;
            this.AllowInitRetry = allowRetry;

            this.Previous = new List<InitializationNode>();
            this.Next = new List<InitializationNode>();
        }

        public InitializationNode(DeviceStatus deviceStatus, InitializationManager.Resources resource, InitializationManager.Resources dependencies, Action init, Action shutdown, Action<InitializationNode> onInitFinished, Action<InitializationNode, Exception, string> onInitError, Action<InitializationNode> onShutdownFinished, bool showInUIProgress, bool allowRetry) : this(deviceStatus.DeviceName, resource, dependencies, init, shutdown, onInitFinished, onInitError, onShutdownFinished, showInUIProgress, allowRetry)
        {
            this.DeviceStatus = deviceStatus;
        }

        public InitState State { get; set; }
        public Action Initialize { get; }
        public Action Shutdown { get; }
        public Action<InitializationNode> OnInitFinished { get; }
        public Action<InitializationNode, Exception, string> OnInitError { get; }
        public Action<InitializationNode> OnShutdownFinished { get; }
        public InitializationManager.Resources Resource { get; }
        public InitializationManager.Resources Dependencies { get; }
        public string UIName { get; }
        public bool ShowProgressInUI { get; }
        public bool AllowInitRetry { get; }
        public DeviceStatus DeviceStatus { get; }
        public List<InitializationNode> Previous { get; }
        public List<InitializationNode> Next { get; }
    }
}
