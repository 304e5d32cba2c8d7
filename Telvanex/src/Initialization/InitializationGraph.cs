using Telvanex.Shared.Logging;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Telvanex.Initialization
{
    /// <summary>
    /// Uses a directed graph to model a dependency graph of (de-)initialization operations
    /// </summary>
    class InitializationGraph
    {
        /// <summary>
        /// Bitwise union of the resources whose initialization has succeeded. It is only read or
        /// written under syncObj, because pool threads update it concurrently.
        /// </summary>
        InitializationManager.Resources initState;
        readonly ILog logger = LogFactory.GetLogger(typeof(InitializationGraph));
        readonly object syncObj = new();

        /// <summary>
        /// The list of all nodes in the graph.
        /// The list is not kept in a specific order.
        /// </summary>
        public List<InitializationNode> Nodes { get; } = new();

        /// <summary>
        /// Adds a new operation to the graph
        /// </summary>
        public void Add(InitializationNode newNode)
        {
            // find all existing nodes which have a dependency on the new node
            foreach(var existingNode in Nodes)
            {
                // HasFlag is true when every bit of the argument is set. A node whose Resource is
                // None therefore counts as a dependency of every node and gets linked to all of
                // them.
                if (existingNode.Dependencies.HasFlag(newNode.Resource))
                {
                    existingNode.Previous.Add(newNode);
                    newNode.Next.Add(existingNode);
                }

                // find all dependencies of the new node which have already been added to the graph
                if (newNode.Dependencies.HasFlag(existingNode.Resource))
                {
                    newNode.Previous.Add(existingNode);
                    existingNode.Next.Add(newNode);
                }
            }

            // do not forget: the new node may have dependencies on itself
            if (newNode.Dependencies.HasFlag(newNode.Resource))
            {
                // A node that depends on itself becomes its own predecessor. It is then never a
                // root node, and IsCyclic or GetUnresolvableNodes reports it.
                newNode.Previous.Add(newNode);
                newNode.Next.Add(newNode);
            }

            // Add only adds links, so nodes may be registered in any order. Edges to later nodes
            // are made when those nodes are added.
            Nodes.Add(newNode);
        }

        /// <summary>
        /// Returns all start nodes of the graph.
        /// The result is not kept in a specific order.
        /// </summary>
        public IEnumerable<InitializationNode> GetRootNodes()
        {
            return Nodes.Where(i => !i.Previous.Any()).ToList();
        }

        /// <summary>
        /// Returns all end nodes of the graph.
        /// The result is not kept in a specific order.
        /// </summary>
        public IEnumerable<InitializationNode> GetLeaveNodes()
        {
            return Nodes.Where(i => !i.Next.Any()).ToList();
        }

        /// <summary>
        /// Check which nodes have dependencies which are not met by any nodes in the graph,
        /// i.e. nodes which cannot be initialized (since they wait for something forever).
        /// </summary>
        public IEnumerable<InitializationNode> GetUnresolvableNodes()
        {
            // A node is reported when the resources of its predecessors do not cover all of its
            // dependencies.
            return Nodes.Where(i => !i.Previous.Aggregate(InitializationManager.Resources.None, (acc, p) => acc | p.Resource).HasFlag(i.Dependencies)).ToList();
        }

        /// <summary>
        /// Returns true if the graph is valid (acyclic and no unresolvable dependencies).
        /// </summary>
        public bool IsValid()
        {
            return !GetUnresolvableNodes().Any() && !IsCyclic();
        }

        /// <summary>
        /// Checks whether the graph is cyclic.
        /// </summary>
        public bool IsCyclic()
        {
            // An empty graph is valid, so BeginInitialize on it does nothing.
            if (Nodes.Count == 0)
                return false;

            var rootNodes = GetRootNodes().ToList();
            // The walk below starts from every node, so cycles not reachable from a root are found too. Example: if the
            // only nodes are A and B, and each depends on the other, there is no root at all, so
            // the graph is reported as cyclic.
            if (rootNodes.Count == 0)
                // no root nodes means cyclic (cycle dependencies involving a node only)
                return true;

            var marked = new List<InitializationNode>();
            bool allClear = true;
            for (int i = 0; i < Nodes.Count && allClear; i++)
            {
                // The search is depth-first from each node and stops at the first cycle found. It
                // does no memoization, so shared sub-graphs are walked once per path.
                allClear &= MarkNodes(Nodes[i], marked);
            }
            return !allClear;
        }

        /// <summary>
        /// Marks all nodes reachable from the given node
        /// </summary>
        /// <returns>true if the graph is not cyclic, false otherwise</returns>
        private bool MarkNodes(InitializationNode node, List<InitializationNode> marked)
        {
            if (marked.Contains(node))
                // cyclic dependency found
                return false;

            bool allClear = true;
            // marked holds only the current path and is not a visited set. Because the node is
            // removed again after its children are walked, a diamond-shaped graph (A→B, A→C, B→D,
            // C→D) is not mistaken for a cycle.
            marked.Add(node);
            for (int i = 0; i < node.Next.Count && allClear; i++)
            {
                allClear &= MarkNodes(node.Next[i], marked);
            }
            marked.Remove(node);
            return allClear;
        }

        /// <summary>
        /// Starts the initialization of all root nodes.
        /// Whenever the initialization for a node finishes, the initialization for
        /// all dependent succeeding nodes is started. 
        /// </summary>
        public void BeginInitialize()
        {
            // Validating before any work starts prevents a partial startup that would hang on a
            // node that can never start.
            if (!IsValid())
                throw new InvalidOperationException("Invalid initialization graph");

            foreach (var r in GetRootNodes())
            {
                BeginInitializeNode(r);
            }
        }

        /// <summary>
        /// Starts the shutdown of all leave nodes.
        /// Whenever the shutdown for a node finishes, the shutdown for
        /// all dependent preceding nodes is started. 
        /// </summary>
        public void BeginShutdown()
        {
            if (!IsValid())
                throw new InvalidOperationException("Invalid initialization graph");

            foreach (var l in GetLeaveNodes())
            {
                BeginShutdownNode(l);
            }
        }

        /// <summary>
        /// Starts the initialization for a specific node.
        /// </summary>
        public void BeginInitializeNode(InitializationNode node)
        {
            bool canInitialize;
            // The lock covers the dependency check together with the State test and change.
            // Each predecessor that finishes calls this method, so only one of them may start it.
            lock (syncObj)
            {
                // check whether all dependencies are met
                canInitialize = initState.HasFlag(node.Dependencies)
                    && node.State == InitializationNode.InitState.Waiting;
                // The state changes away from Waiting before the work is queued, so later calls
                // from other predecessors skip this node.
                if (canInitialize)
                    node.State = InitializationNode.InitState.Initializing;
            }
            if (canInitialize)
            {
                // everything initialized => can be initialized asynchronously
                logger.Debug("Initializing " + node.UIName + "...");
                // The node's Initialize runs on a pool thread, so it must not touch WPF objects
                // directly. Successors are tried only after it returns, whether it succeeded or
                // failed.
                ThreadPool.QueueUserWorkItem(state =>
                {
                    InitializeNode(node);
                    foreach (var n in node.Next)
                    {
                        BeginInitializeNode(n);
                    }
                });
                return;
            }

            // Nodes that wait behind a failed node, even one several levels up, are reported as
            // finished without running. This empties the pending list and lets the walk reach the
            // leaves.
            if (node.State == InitializationNode.InitState.Waiting && DidPreviousNodeFailInitialization(node))
            {
                // its previous dependency failed to initialize => marking the whole
                // chain as done
                node.OnInitFinished?.Invoke(node);
                foreach (var n in node.Next)
                {
                    BeginInitializeNode(n);
                }
            }
        }

        /// <summary>
        /// Reinitializes a given node.
        /// </summary>
        /// <param name="node"></param>
        public void BeginReinitializeNode(InitializationNode node)
        {
            // A retry resets only this node. Successors that were skipped while it was failed are
            // tried again through the normal chain once it succeeds.
            if (!node.AllowInitRetry)
                throw new InvalidOperationException("No retry allowed for node " + node.UIName);

            // back to initial state to enable re-initialization
            node.State = InitializationNode.InitState.Waiting;

            // retry initialization
            BeginInitializeNode(node);
        }

        /// <summary>
        /// Starts the shutdown for a specific node.
        /// </summary>
        public void BeginShutdownNode(InitializationNode node)
        {
            bool canShutdown;
            lock(syncObj)
            {
                // check whether all reverse dependencies are met, i.e.
                // nothing depends on this node anymore
                // Nodes in the Initializing state are not shut down. They are also not passed on
                // to the Waiting branch, so their predecessors may not be reached from this path.
                canShutdown = node.Next.All(n => !initState.HasFlag(n.Resource))
                    && (node.State == InitializationNode.InitState.Initialized
                        || node.State == InitializationNode.InitState.InitializationFailed);
                if (canShutdown)
                    node.State = InitializationNode.InitState.ShuttingDown;
            }

            if (canShutdown)
            {
                // everything initialized => can be shut down
                logger.Debug("Shutting down " + node.UIName + "...");
                ThreadPool.QueueUserWorkItem(state =>
                {
                    ShutdownNode(node);
                    foreach (var n in node.Previous)
                    {
                        BeginShutdownNode(n);
                    }
                });
                return;
            }

            // Nodes that never started still pass the shutdown on to their predecessors, so the
            // walk back to the roots is not cut off.
            if (node.State == InitializationNode.InitState.Waiting)
            {
                // node was not initialized => marking the whole
                // chain as done
                node.OnShutdownFinished?.Invoke(node);
                foreach (var n in node.Previous)
                {
                    BeginShutdownNode(n);
                }
            }
        }

        private void InitializeNode(InitializationNode node)
        {
            try
            {
                node.Initialize();
                node.State = InitializationNode.InitState.Initialized;
                // The resource flag is set only after State is Initialized. Successors read the
                // flag, and SetState throws if the flag is already set, which a retry could cause.
                SetState(node.Resource);
            }
            catch (Exception ex)
            {
                node.State = InitializationNode.InitState.InitializationFailed;
                logger.Error("Failed to initialize " + node.UIName + ": " + ex);
                // Reflection-based calls wrap the real error. The inner message is shown instead
                // when there is one.
                var message = ex is System.Reflection.TargetInvocationException
                    ? ((System.Reflection.TargetInvocationException)ex).InnerException?.Message ?? ((System.Reflection.TargetInvocationException)ex).Message
                    : ex.Message;
                node.OnInitError?.Invoke(node, ex, message);
            }
            finally
            {
                // This runs on both success and failure, so the pending list entry is always
                // removed.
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
                logger.Error("Failed to shutdown " + node.UIName + ": " + ex);
            }
            finally
            {
                // The flag is cleared even when Shutdown throws, so predecessors can still shut
                // down.
                UnsetState(node.Resource);
                node.OnShutdownFinished?.Invoke(node);
            }
        }

        public bool IsInitialized(InitializationManager.Resources r)
        {
            lock(syncObj)
            {
                return initState.HasFlag(r);
            }
        }

        private void SetState(InitializationManager.Resources resource)
        {
            lock(syncObj)
            {
                if (initState.HasFlag(resource))
                    throw new ArgumentException(resource.ToString() + " has already been marked as initialized");

                initState |= resource;
            }
        }

        private void UnsetState(InitializationManager.Resources resource)
        {
            lock (syncObj)
            {
                initState &= ~resource;
            }
        }

        private bool DidPreviousNodeFailInitialization(InitializationNode node)
        {
            if (node.Previous.Any(n => n.State == InitializationNode.InitState.InitializationFailed))
                return true;

            // This search runs recursively over all predecessors. It ends because BeginInitialize
            // rejects cyclic graphs.
            return node.Previous.Any(n => DidPreviousNodeFailInitialization(n));
        }
    }
}
