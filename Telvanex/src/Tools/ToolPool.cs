using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Telvanex.Base.Controls;

namespace Telvanex.Tools
{
    // handles the tools that are registered
    // note that registering tools does not means that they are automatically displayed
    // however, registering into a toolmanager means that the toolreference is associated with
    // additional graphical elements and can be retrieved by the toolmanager out of the pool
    public class ToolPool
    {
        private readonly ToolManagerConsoleCommand consoleCmd;

        //associated graphical user interaction elements
        private readonly ObservableCollection<UIElement> toolPanels = new ObservableCollection<UIElement>();

        //the toolmanager take care of the lifecycle of a tool
        private readonly Dictionary<Type, IToolManager> toolManagers = new Dictionary<Type, IToolManager>();

        //list of all tools
        private readonly Dictionary<Type, ITool> registeredTools = new Dictionary<Type, ITool>();

        public ToolPool(IConsole console)
        {
            consoleCmd = new ToolManagerConsoleCommand(this, console);
            console.TryRegister(consoleCmd);
        }

        public IEnumerable<UIElement> ToolPanels => toolPanels;

        /// <summary>
        /// Tools are keyed by concrete runtime type: one tool per type, and registering a second
        /// one throws.
        /// </summary>
        internal void Register(ITool tool)
        {
            registeredTools.Add(tool.GetType(), tool);
        }
        
        // this assumes at most one tool of the types for which type == tool.GetType()
        internal void UnregisterByType(Type type)
        {
            // The dictionary holds at most one entry per key, so the loop runs at most twice and
            // stops once Remove returns false.
            var hasRemovedItem = true;
            while(hasRemovedItem)
                hasRemovedItem = registeredTools.Remove(type);
        }

        /// <summary>
        /// Independent tools stay open. A tool's Hide must not register or unregister tools,
        /// because changing the dictionary during this enumeration throws. The method always
        /// returns true.
        /// </summary>
        internal bool HideAllTools()
        {
            foreach(var keyValue in registeredTools)
            {
                if(keyValue.Value.IsIndependent)
                    continue;

                keyValue.Value.Hide();
            }

            return true;
        }

        // gets a specific registered tool
        internal bool TryGetTool<TTool>(out TTool tool) where TTool : class, ITool
        {
            // Lookup needs the exact type; asking for a base type does not find a registered
            // subclass.
            var hasVal = registeredTools.TryGetValue(typeof(TTool), out var res);
            if(hasVal)
            {
                tool = (TTool)res;
            }
            else
            {
                tool = null;
            }

            return hasVal;
        }
        
        internal TTool GetTool<TTool>() where TTool : class, ITool
        {
            if(!TryGetTool<TTool>(out var tool))
            {
                // This throws for a tool that was never registered, such as the potentiostat
                // utensil when no potentiostat is connected.
                throw new Exception($"Tool of type {typeof(TTool).Name} is not available");
            }

            return tool;
        }

        // gets all registered tools
        internal IEnumerable<ITool> GetAllTools()
        {
            return registeredTools.Values;
        }

        // gets a tool by name
        internal bool TryGetTool(string toolName, out ITool tool)
        {
            // Returns the first tool whose name matches ordinally, or null when none matches.
            tool = registeredTools.Values.FirstOrDefault(t => string.CompareOrdinal(t.Name, toolName) == 0);
            return tool != null;
        }
        internal ITool TryGetTool(string toolName)
        {
            return registeredTools.Values.FirstOrDefault(t => string.CompareOrdinal(t.Name, toolName) == 0);
        }

        // interface for registering a custom element
        internal void AddUnmanagedView(UIElement view)
        {
            // The same view is never added twice.
            if(toolPanels.Contains(view))
                return;

            toolPanels.Add(view);
        }

        internal void RemoveUnmanagedView(UIElement view)
        {
            toolPanels.Remove(view);
        }

        internal void AddViewManager<TManager>(TManager viewManager) where TManager : IToolManager
        { 
            AddUnmanagedView(viewManager.View);
            // Managers are keyed by runtime type, so a second manager of the same type throws. The
            // view has already been added by then.
            toolManagers.Add(viewManager.GetType(), viewManager);
        }

        internal TManager GetViewManager<TManager>() where TManager : IToolManager
        {
            // The requested type must match the registered manager exactly; a missing entry throws
            // KeyNotFoundException rather than returning null.
            return (TManager)toolManagers[typeof(TManager)];
        }
    }
}
