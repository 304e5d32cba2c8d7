/*
 * Hosts the map view as a draggable tool. The constructor builds a MappingVM from the environment.
 * GetVisual runs the view model's load step and wraps one shared MappingView in a new container,
 * and CleanupVisual runs the close step.
 */
using Telvanex.Controls;
using Telvanex.Worktable;
using Telvanex.DataManager;
using System;
using System.Windows;
using Telvanex.ScriptManager;
using Telvanex.Classes;
using Telvanex.Devices;

namespace Telvanex.Tools
{
	/// <summary>
	/// Tool used to visualize the Environment Map in X and Y
	/// </summary>
	internal class MappingTool : DraggableTool
	{

		//New MappingVM
		MappingVM mapVM;
		MappingView mappingView;
		public MappingTool(ToolPool toolPool, Environment environment,
			Worktable.Worktable worktable, DataManager.DataManager dataManager, Settings.SettingsHandler settingsHandler, PresentPrintStructuresOnVideoFeed presentPS, ScriptManager.ScriptManager scriptManager, FunctionsUsedInPrinting3DAndListTool multiUsedFunctions, Bot bot, bool developmentModeOn,
			System.Windows.Controls.Canvas iconData) : base(toolPool, "Mapping", "Mapping Tool", iconData, true)
		{
			mapVM = new MappingVM(environment);
		}

		internal override DraggableContainer GetVisual()
		{
			mapVM.PerformOnLoad();

			// The view is created only once and then reused, so its subscriptions to mapVM events
			// are made once, however often the tool is opened.
			if (mappingView == null)
				mappingView = new MappingView(mapVM);

			return new DraggableContainer { Content = mappingView };
		}

		internal override void CleanupVisual(DraggableContainer visual)
		{
			mapVM?.PerformOnClose();
		}
	}
}
