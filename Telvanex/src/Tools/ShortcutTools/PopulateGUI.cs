/*
 * Offers one button that replaces the visible tool set with a default one. The pool's HideAllTools
 * is called, then the navigation, pressure, oscillator, potentiostat, stage control and shortcuts
 * tools are shown. ShowAlignmentTools does the same for an alignment set that swaps navigation and
 * potentiostat for probe control. Tool references are filled by TryGetAllTools; until it runs they
 * are null and a click only hides tools.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Telvanex.Tools.ShortcutTools
{
	public class PopulateGUI : BaseShortcut, IShortcutTool
	{
		private Button BtnPrinting;
		private ToolPool toolPool;
		private NavigationTool navigationTool;
		private PressureUtensil pressureUtensil;
		private OscillatorTool oscillatorTool;
		private ProbeControlTool probeControlTool;
		private PotentiostatUtensil potentiostatUtensil;
		private MappingTool mappingTool;
		private StageControlTool stageControlTool;
		private ShortcutsTool shortcutsTool;
		/// <summary>
		/// Set after the first TryGetAllTools whether or not each lookup found its tool, so later
		/// calls never retry a missing one.
		/// </summary>
		private bool areToolsLoaded;

		public PopulateGUI(ToolPool toolPool)
		{
			this.toolPool = toolPool;
		}

		public void TryGetAllTools()
		{
			if (!areToolsLoaded)
			{
				toolPool.TryGetTool(out navigationTool);
				toolPool.TryGetTool(out pressureUtensil);
				toolPool.TryGetTool(out oscillatorTool);
				toolPool.TryGetTool(out probeControlTool);
				toolPool.TryGetTool(out potentiostatUtensil);
				toolPool.TryGetTool(out mappingTool);
				toolPool.TryGetTool(out stageControlTool);
				toolPool.TryGetTool(out shortcutsTool);
				areToolsLoaded = true;
			}
		}

		public void ExecuteOnFirstOpening()
		{
		}

		public UIElement CreateControl()
		{
			var stackPanel = new StackPanel() { Orientation = Orientation.Vertical };

			var grid = new Grid();
			stackPanel.Children.Add(grid);
			grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

			BtnPrinting = new Button() { Content = "Open Default Tool Set", Background = Brushes.LightGray };
			BtnPrinting.Click += BtnPrinting_Click;
			grid.Children.Add(BtnPrinting);
			Grid.SetColumn(BtnPrinting, 0);

			return stackPanel;
		}

		private void BtnPrinting_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			toolPool.HideAllTools();

			// Null-conditional calls skip any tool the pool did not supply.
			pressureUtensil?.Show();
			navigationTool?.Show();
			oscillatorTool?.Show();
			potentiostatUtensil?.Show();
			stageControlTool?.Show();
			shortcutsTool?.Show();
		}

		private void BtnAlignment_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			ShowAlignmentTools();
		}

		internal void ShowAlignmentTools()
		{
			toolPool.HideAllTools();

			pressureUtensil?.Show();
			oscillatorTool?.Show();
			probeControlTool?.Show();
			stageControlTool?.Show();
			shortcutsTool?.Show();
		}

		public override void IsShortcutEnabled(bool isEnabled)
		{
			// BtnPrinting exists only after CreateControl, so this must follow it.
			BtnPrinting.IsEnabled = isEnabled;
		}
	}
}
