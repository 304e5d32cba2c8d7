/*
 * Holds one operation of the initialization graph: the resource flag it provides, the flags it
 * depends on, its init and shutdown actions, and the callbacks the graph invokes when those finish
 * or fail. InitializationGraph.Add fills the Previous and Next lists, linking nodes whose
 * Dependencies contain another node's Resource. The graph then advances State as it runs the
 * actions. Everything except State and the contents of the two lists is fixed at construction.
 */
using Telvanex.StatusManager;
using System;
using System.Collections.Generic;

namespace Telvanex.Initialization
{
    /// <summary>
    /// Entity for an operation node in the dependency graph
    /// </summary>
    class InitializationNode
    {
        /// <summary>
        /// Waiting is the first member, so a new node starts in it as the enum default. The graph
        /// moves it to Initializing, then to Initialized or InitializationFailed, and on shutdown
        /// through ShuttingDown to Shutdown or ShutdownFailed.
        /// </summary>
        public enum InitState { 
            Waiting,
            Initializing,
            Initialized,
            InitializationFailed,
            ShuttingDown,
            Shutdown,
            ShutdownFailed
        };

        public InitializationNode(string uiName, InitializationManager.Resources resource, InitializationManager.Resources dependencies, Action init, Action shutdown,
            Action<InitializationNode> onInitFinished, Action<InitializationNode, Exception, string> onInitError, 
            Action<InitializationNode> onShutdownFinished, bool showInUIProgress, bool allowRetry)
        {
            UIName = uiName;
            Resource = resource;
            Dependencies = dependencies;
            Initialize = init;
            Shutdown = shutdown;
            OnInitFinished = onInitFinished;
            OnInitError = onInitError;
            OnShutdownFinished = onShutdownFinished;
            ShowProgressInUI = showInUIProgress;
            AllowInitRetry = allowRetry;
            Previous = new List<InitializationNode>();
            Next = new List<InitializationNode>();
        }

        /// <summary>
        /// Reads deviceStatus.DeviceName for the name, so it needs a non-null status. The string
        /// constructor leaves DeviceStatus null, and InitializationManager uses that to choose
        /// where errors are posted.
        /// </summary>
        public InitializationNode(DeviceStatus deviceStatus, InitializationManager.Resources resource, InitializationManager.Resources dependencies, Action init, Action shutdown,
            Action<InitializationNode> onInitFinished, Action<InitializationNode, Exception, string> onInitError,
            Action<InitializationNode> onShutdownFinished, bool showInUIProgress, bool allowRetry)
            : this(deviceStatus.DeviceName, resource, dependencies, init, shutdown, onInitFinished, onInitError, onShutdownFinished, showInUIProgress, allowRetry)
        {
            DeviceStatus = deviceStatus;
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
