/*
 * Builds the tool area and fills it with tools. The constructor creates a stretching Grid that
 * holds a vertical WrapPanel, and it adds itself to the environment's ToolPool as a view manager,
 * so the Grid becomes one of the pool's panels. RegisterTools loads the icon dictionary and gives
 * each tool a fixed-size icon canvas. It then creates the tool and registers it with the ToolPool.
 * Most tools are also added to the ToolBarVM's main list or its bottom list. Some tools are
 * created only when the potentiostat is present, when the temperature-controller setting is on, or
 * in the Development flavor. Show, Hide and IsVisible then place draggable tool containers into
 * the panels or take them out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Telvanex.Base;
using Telvanex.Controls;
using Telvanex.Devices;
using Telvanex.InstrumentController;
using Telvanex.Settings;
using Telvanex.StatusManager;
using Telvanex.Tools.ShortcutTools;
using Telvanex.Worktable;
using Telvanex.Tools.IontipFlowMonitoring;

namespace Telvanex.Tools
{
	// this manager interacts mostly with the tool bar, adding tool panels
	// so this is where we register the available tools in the tool bar
	// notice that we actually don't need to register the tool bar itself,
	// this happens automatically as a side effect

	// IMPORTANT: tool registration must be order dependent:
	// ex: Need to register shortcutsTool before list -> computed list property
	// since shortcuts tool needs to register on event for when it's shown

	// another important thing to keep in mind: all tools that are like
	// instant command and run do, not have a CustomButtonStyle, since they do not
	// toggle on/off and don't need to be coloured in gray like the rest
	internal class ToolBarManager : IToolManager
	{
		/// <summary>
		/// Every service the tools need comes from this environment object, which is read both in
		/// the constructor and in RegisterTools.
		/// </summary>
		private readonly Environment env;
		private readonly Panel toolPanel;
		private readonly Panel toolStackPanel;
		/// <summary>
		/// These two fields are set in RegisterTools, not in the constructor, so they stay null
		/// until RegisterTools has run.
		/// </summary>
		private ToolPool toolPool;
		private ToolBarVM toolBar;
		private ResourceDictionary iconResources;

		// only the ToolBarManager should be allowed to create the
		// standard sparameter tools and register them
        public ShortcutsTool shortcutsTool;

		/// <summary>
		/// AddViewManager keys view managers by their runtime type with Dictionary.Add. A second
		/// ToolBarManager on the same pool would therefore throw, and env.ToolPool must already
		/// exist when this runs.
		/// </summary>
		public ToolBarManager(Environment env)
		{
			this.env = env;

			// the toolPanel contains the toolsstack (sub panel that is wrapping the tools)
			// and also the temperature control tool
			toolPanel = new Grid
			{
				HorizontalAlignment = HorizontalAlignment.Stretch
			};

			// With vertical orientation, tools stack from top to bottom and start a new column
			// when the height runs out.
			toolStackPanel = new WrapPanel
			{
				Orientation = Orientation.Vertical,
				HorizontalAlignment = HorizontalAlignment.Left
			};

			// The wrap panel is itself a child of the Grid, which is why IsVisible and Hide look
			// in both collections.
			toolPanel.Children.Add(toolStackPanel);

			env.ToolPool.AddViewManager(this);
		}

		public UIElement View => toolPanel;

		/// <summary>
		/// The early return stops the same container being added twice; a second add would give the
		/// element a second parent, which WPF rejects.
		/// </summary>
		internal void Show(DraggableContainer dc)
		{
			if(IsVisible(dc))
				return;
			dc.MovePanel = toolPanel;
			dc.HorizontalAlignment = HorizontalAlignment.Left;
			toolStackPanel.Children.Add(dc);
		}

		/// <summary>
		/// A container placed directly in the outer Grid also counts as visible, not only one
		/// inside the wrap panel.
		/// </summary>
		internal bool IsVisible(DraggableContainer dc)
		{
			return toolPanel.Children.Contains(dc) || toolStackPanel.Children.Contains(dc);
		}

		/// <summary>
		/// Removing from both collections means the container goes away wherever it sits, and a
		/// container that isn't shown is left as it is.
		/// </summary>
		internal void Hide(DraggableContainer dc)
		{
			toolPanel.Children.Remove(dc);
			toolStackPanel.Children.Remove(dc);
		}

		// creates a canvas with an icon displayed on it
		// the icon is provided as a geometry object
		// the canvas has a fixed size
		internal Canvas CreateCanvasWithIcon(Geometry geometry)
		{
			var canvas = new Canvas();
			var icon = new Path { Data = geometry };

			canvas.Children.Add(icon);
			// A Canvas does not size itself to its children, so every icon gets the same 30 by 35
			// box. The geometry is drawn at its own coordinates and is not clipped to that box.
			canvas.Height = 35;
			canvas.Width = 30;
			return canvas;
		}

		/// <summary>
		/// This should run once, because ToolPool.Register uses Dictionary.Add keyed by tool type.
		/// A second call would throw on the first repeated type. From requiredByShortcuts only
		/// FuncNavigation is used.
		/// </summary>
		internal void RegisterTools(IRequiredByShortcuts requiredByShortcuts)
		{
            // Each lookup below uses "as Geometry", so a missing key, or a resource that is not a
            // Geometry, gives null and leaves the icon Path without data.
            iconResources = LoadResources("/Resources/Icons.xaml");

            // shortcuts
            toolPool = env.ToolPool;
            toolBar = env.ToolBarVM;

			// ListBarTool
			var listIconCanvas = CreateCanvasWithIcon(iconResources["iconListG"] as Geometry);
			var counterLb = new TextBlock
			{
				Text = "0",
				Foreground = Brushes.Yellow
			};
			// The 30-wide canvas puts this counter at x 24, y -10, near its top-right corner and
			// partly above the icon. The counter starts at "0" and is handed to the list bar tool.
			Canvas.SetLeft(counterLb, 24);
			Canvas.SetTop(counterLb, -10);
			var listbar = new ListBarTool(toolPool,
				toolBar,
				env.DeviceManager,
				listIconCanvas,
				counterLb,
				env.ListToolContext,
				true);

            // RulerTool
            var rulerIconCanvas = CreateCanvasWithIcon(iconResources["iconRulerG"] as Geometry);
            var rulerTool = new RulerTool(toolPool, env.EnvironmentModel.DisplayManager, rulerIconCanvas);

            // Register in the pool makes the tool reachable by type and by name. Register on the
            // toolbar appends it to AvailableTools, so the order of these calls is the order of
            // that list.
            toolPool.Register(rulerTool);
            toolBar.Register(rulerTool);

            // NavigationTool
            var navigateIconCanvas = CreateCanvasWithIcon(iconResources["iconNavigateG"] as Geometry);
			var navigationTool = new NavigationTool(toolPool,
				env.DeviceManager.Bot,
				env.Worktable,
				env.InstrumentController,
				requiredByShortcuts.FuncNavigation,
				navigateIconCanvas);

			toolPool.Register(navigationTool);
			toolBar.Register(navigationTool);

			// CaptureScreenTool            
            var captureScreenIconCanvas = CreateCanvasWithIcon(iconResources["iconCaptureImageG"] as Geometry);
			var captureScreenTool = new CaptureScreenTool(toolPool,
                env.InstrumentController,
				captureScreenIconCanvas);

			toolPool.Register(captureScreenTool);
			toolBar.Register(captureScreenTool);

			// PressureUtensil
            var sampleDepositionIconCanvas = CreateCanvasWithIcon(iconResources["iconPressureToolG"] as Geometry);
			var pressureUtensil = new PressureUtensil(toolPool,
                env.DeviceManager,
                env.Settings.SystemSettings,
				sampleDepositionIconCanvas);

            toolPool.Register(pressureUtensil);
			toolBar.Register(pressureUtensil);

			// OscillatorTool
            var osciloscopeIconCanvas = CreateCanvasWithIcon(iconResources["iconOsciG"] as Geometry);
			var oscillatorTool = new OscillatorTool(toolPool,
				env.DeviceManager,
				osciloscopeIconCanvas);

			toolPool.Register(oscillatorTool);
			toolBar.Register(oscillatorTool);

			// ProbeControlTool
			var probeControlIconCanvas = CreateCanvasWithIcon(iconResources["iconCantileverUpDownG"] as Geometry);
			var probeControlTool = new ProbeControlTool(toolPool,
                env.DeviceManager,
				env.DeviceManager.Bot,
				env.Worktable,
				probeControlIconCanvas);

            toolPool.Register(probeControlTool);
			toolBar.Register(probeControlTool);

			// WashUtensil
			var washIconCanvas = CreateCanvasWithIcon(iconResources["iconWashG"] as Geometry);
			var washTool = new WashUtensil(toolPool,
                env.DeviceManager,
				env.Worktable,
				washIconCanvas);

			toolPool.Register(washTool);
			toolBar.Register(washTool);

			// AccessiblePlateAreaTool
			var accessiblePlateAreaIconCanvas = CreateCanvasWithIcon(iconResources["iconViewPlateG"] as Geometry);
			var accessiblePlateAreaTool = new AccessiblePlateAreaTool(toolPool,
                env.EnvironmentModel.DisplayManager,
				env.DeviceManager,
				env.Worktable,
				env.InstrumentController,
				accessiblePlateAreaIconCanvas);

			toolPool.Register(accessiblePlateAreaTool);
			toolBar.Register(accessiblePlateAreaTool);

            // PotentiostatUtensil
            var potentiostatUtensilIconCanvas = CreateCanvasWithIcon(iconResources["iconThunderG"] as Geometry);
            // The spectroscopy and preset canvases are built before the potentiostat check because
            // those two tools are created whatever its result.
            var spectroscopyIconCanvas = CreateCanvasWithIcon(iconResources["iconSpecG"] as Geometry);
            var presetsIconCanvas = CreateCanvasWithIcon(iconResources["iconPresetsG"] as Geometry);
            // With no potentiostat, only a warning status message is posted. The utensil is never
            // created, so a GetTool call for its type would throw.
            if (env.PotentiostatVM.IsPotentiostatPresent)
            {
                var potentiostatUtensil = new PotentiostatUtensil(toolPool, env.PotentiostatVM, env.potentialOscilloscopeModel, potentiostatUtensilIconCanvas);
                toolPool.Register(potentiostatUtensil);
                toolBar.Register(potentiostatUtensil);
			}
            else
            {
                env.StatusManager.AddMessage(new StatusMessage(MessageType.Warning, "A connection to the potentiostat is not present"));
            }

            // SpectroscopyTool
            var spectroscopyTool = new SpectroscopyTool(toolPool,
                env.DeviceManager.Bot,
                env.StatusManager,
                env.EnvironmentModel.DataManager,
				spectroscopyIconCanvas);

			// The spectroscopy and preset tools go into the pool only and are not added to either
			// toolbar list. They can still be found by type or by name, for example through the
			// "toolmanager show" console command.
			toolPool.Register(spectroscopyTool);

			// PresetUtensil
			var presetTool = new PresetUtensil(toolPool,
                env.Settings,
				presetsIconCanvas);

			toolPool.Register(presetTool);

			// The temperature controller tool exists only when the chamber setting flag is on, and
			// then it joins both the pool and the main toolbar list.
			if (env.Settings.ChamberSettings.UseTemperatureControllerFlag)
			{
				var tempContIconCanvas = CreateCanvasWithIcon(iconResources["iconTemperatureControllerG"] as Geometry);
                var temperatureControllerUtensil = new TemperatureControllerUtensil(toolPool,
                    env.TemperatureControllerToolVM,
                    env.temperatureControllerOscilloscopeModel,
					tempContIconCanvas);

				toolPool.Register(temperatureControllerUtensil);
				toolBar.Register(temperatureControllerUtensil);
			}

			// This block runs only when Flavor equals Development exactly. In any other flavor the
			// shortcuts, stage control, mapping and ion tip flow tools are never registered.
			if(env.EnvironmentModel.Flavor == SoftwareFlavor.Development)
			{
                // ShortcutsTool
                var shortcutsIconCanvas = CreateCanvasWithIcon(iconResources["iconPageG"] as Geometry);
				// The public shortcutsTool field is set only here, so it stays null outside this
				// flavor. The environment is passed for two separate constructor parameters.
				shortcutsTool = new ShortcutsTool(env, env, toolBar, shortcutsIconCanvas);
                toolPool.Register(shortcutsTool);
                toolBar.RegisterBottomTools(shortcutsTool);
				// Compatibility is recorded in both directions, so each of the two bottom tools
				// knows the other.
				shortcutsTool.AddCompatibleTool(listbar);
				listbar.AddCompatibleTool(shortcutsTool);
                
				var stageControlIconCanvas = CreateCanvasWithIcon(iconResources["iconIntersectionOfArrowsG"] as Geometry);
                var stageControlTool = new StageControlTool(toolPool,
                    env.InstrumentController,
                    env.DeviceManager.Bot,
                    env.Worktable,
                    env.FuncNavigation,
                    env.EnvironmentModel.FunctionsSharedBetweenComponents,
					stageControlIconCanvas);

				toolPool.Register(stageControlTool);
				toolBar.Register(stageControlTool);

                // MappingTool
                var mappingIconCanvas = CreateCanvasWithIcon(iconResources["iconMapG"] as Geometry);
                var mappingTool = new MappingTool(toolPool,
                    env,
                    env.Worktable,
                    env.EnvironmentModel.DataManager,
                    env.Settings,
                    env.PresentPrintStructuresOnFeed,
                    env.EnvironmentModel.ScriptManager,
                    env.MultiUsedFunctions,
                    env.EnvironmentModel.Bot,
                    env.EnvironmentModel.Flavor.HasFlag(SoftwareFlavor.Development),
					mappingIconCanvas);

				toolPool.Register(mappingTool);
				toolBar.Register(mappingTool);

                // Unlike the others, this tool receives the whole environment instead of the
                // ToolPool.
                var ionTipFlowMonitoringIconCanvas = CreateCanvasWithIcon(iconResources["iconTimelapseG"] as Geometry);
                var ionTipFlowMonitoringTool = new IontipFlowMonitoringTool(env,
                    ionTipFlowMonitoringIconCanvas);

                toolPool.Register(ionTipFlowMonitoringTool);
                toolBar.Register(ionTipFlowMonitoringTool);
            }


			// ListBarTool
			toolPool.Register(listbar);
            toolBar.RegisterBottomTools(listbar);

            // MediaBarTool
            var historyIcon = new Path
            {
                Data = iconResources["iconHistoryG"] as Geometry
            };
            var folderIcon = new Path
            {
                Data = iconResources["iconFolderG"] as Geometry
            };
            Canvas.SetLeft(historyIcon, 14);
            Canvas.SetTop(folderIcon, 10);
            var canvas = new Canvas
            {
                Height = 35,
                Width = 30
            };
            canvas.Children.Add(historyIcon);
            canvas.Children.Add(folderIcon);
            var mediaBarTool = new MediaBarTool(toolPool,
                toolBar,
                env.DeviceManager.Bot,
                env.EnvironmentModel.DataManager,
				canvas);
            toolPool.Register(mediaBarTool);
            toolBar.RegisterBottomTools(mediaBarTool);
		}

        // use to load resources into a resource dictionary
        private static ResourceDictionary LoadResources(string relativePath)
        {
            var resources = new ResourceDictionary
            {
                Source = new Uri(relativePath, UriKind.Relative)
            };

            return resources;
        }
	}
}
