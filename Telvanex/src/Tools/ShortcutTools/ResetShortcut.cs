/*
 * Adds a "Reset Substrate" button that returns the setup to alignment. It runs the stage control
 * tool's reset-origin command when available, marks the substrate unconfirmed, and clears the
 * rotation and translation of the 3D printing transformation. It then invokes the
 * showAlignmentTools callback passed to the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools.ShortcutTools
{
	public class ResetShortcut : BaseShortcut, IShortcutTool
	{
		private StackPanel stackPanel;
		private StageControlTool stageControlTool;
		private ToolPool toolPool;
		private Action ShowAlignmentTools;
		private IRequiredByShortcuts requiredByShortcuts;

		public ResetShortcut(IRequiredByShortcuts requiredByShortcuts, Action showAlignmentTools)
		{
			toolPool = requiredByShortcuts.ToolPool;
			this.requiredByShortcuts = requiredByShortcuts;
			ShowAlignmentTools = showAlignmentTools;
		}

		public UIElement CreateControl()
		{
			this.stackPanel = new StackPanel();

			var buttonReset = new Button
			{
				Content = "Reset Substrate",
				Margin = new Thickness(2),
			};

			buttonReset.Click += ResetButton_Click;
			stackPanel.Children.Add(buttonReset);

			return stackPanel;
		}

		public void ExecuteOnFirstOpening()
		{
		}

		private void ResetButton_Click(object sender, RoutedEventArgs e)
		{
			// Looked up on every click, so a tool added to the pool later is still found. A
			// missing tool or command only skips the origin reset.
			toolPool.TryGetTool(out stageControlTool);
			if (stageControlTool != null && stageControlTool.StageControlVM.ResetOriginCmd != null)
			{
				stageControlTool.StageControlVM.ResetOriginCmd.Execute(null);
			}

			requiredByShortcuts.SubstrateNameClass.IsSubstrateConfirmed = false;
			// A null Transformation skips both resets without stopping the rest of the handler.
			requiredByShortcuts.EnvironmentModel.ScriptManager.Printing3D.Transformation?.ResetRotation();
			requiredByShortcuts.EnvironmentModel.ScriptManager.Printing3D.Transformation?.ResetTranslation(new object());
			ShowAlignmentTools();
		}

		public override void IsShortcutEnabled(bool isEnabled)
		{
			// The null check lets this run before CreateControl has built the panel.
			if (stackPanel != null)
			{
				stackPanel.IsEnabled = isEnabled;
			}
		}
	}
}
