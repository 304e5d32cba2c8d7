/*
 * Adds a checkbox that shows or hides the red crosshair tool from the tool pool. Checking looks
 * the tool up again and shows it; unchecking hides the instance found by the latest check. Any
 * exception is logged instead of propagating.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Shared.Logging;

namespace Telvanex.Tools.ShortcutTools
{
	public class RedCrosshairShortcut : BaseShortcut, IShortcutTool
	{
		private DockPanel dockPanel;
		private ToolPool toolPool;
		/// <summary>
		/// Holds the tool from the latest check so unchecking hides that same instance; null before
		/// any check, so an early uncheck does nothing.
		/// </summary>
		private RedCrossTool redCrossTool;
		private readonly log4net.ILog logger;

		public RedCrosshairShortcut(ToolPool toolPool)
		{
			this.toolPool = toolPool;
			logger = LogFactory.GetLogger(typeof(RedCrosshairShortcut));
		}

		public void ExecuteOnFirstOpening()
		{
		}

		public override void IsShortcutEnabled(bool isEnabled)
		{
			dockPanel.IsEnabled = isEnabled;
		}

		public UIElement CreateControl()
		{
			dockPanel = CreateDockPanel();
			var crosshairCheckBox = new CheckBox
			{
				Content = "Show Crosshair",
				Margin = new Thickness(5)
			};

			crosshairCheckBox.Checked += CrosshairCheckBox_Checked;
			crosshairCheckBox.Unchecked += CrosshairCheckBox_Unchecked;

			DockChildControl(dockPanel, crosshairCheckBox);

			return dockPanel;
		}

		private void CrosshairCheckBox_Checked(object sender, RoutedEventArgs e)
		{
			ShowCrosshair(true);
		}

		private void CrosshairCheckBox_Unchecked(object sender, RoutedEventArgs e)
		{
			ShowCrosshair(false);
		}

		private void ShowCrosshair(bool show)
		{
			try
			{
				if (show)
				{
					if (toolPool.TryGetTool(out redCrossTool))
					{
						redCrossTool.Show();
					}
				}
				else
				{
					redCrossTool?.Hide();
				}
			}
			catch (Exception ex)
			{
				// Errors are only logged; the checkbox keeps its new state even if the tool was
				// not shown.
				logger.Error("An error occurred while trying to show the red crosshair", ex);
			}
		}
	}
}
