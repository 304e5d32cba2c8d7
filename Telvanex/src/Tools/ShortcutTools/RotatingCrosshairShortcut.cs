/*
 * Adds a checkbox that shows or hides the rotating crosshair tool from the tool pool, the same way
 * as the red crosshair shortcut. Checking looks the tool up each time and shows it, and unchecking
 * hides the instance stored by the latest check. Exceptions are logged rather than thrown.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Shared.Logging;

namespace Telvanex.Tools.ShortcutTools
{
	public class RotatingCrosshairShortcut : BaseShortcut, IShortcutTool
	{
		private DockPanel dockPanel;
		private ToolPool toolPool;
		/// <summary>
		/// Null before any check, so an early uncheck does nothing.
		/// </summary>
		private RotatingCrossTool crossTool;
		private readonly log4net.ILog logger;

		public RotatingCrosshairShortcut(ToolPool toolPool)
		{
			this.toolPool = toolPool;
			logger = LogFactory.GetLogger(typeof(RotatingCrosshairShortcut));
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
			var showCheckBox = new CheckBox
			{
				Content = "Show Rotating Crosshair",
				Margin = new Thickness(5)
			};

			showCheckBox.Checked += CrosshairCheckBox_Checked;
			showCheckBox.Unchecked += CrosshairCheckBox_Unchecked;

			DockChildControl(dockPanel, showCheckBox);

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
					if (toolPool.TryGetTool(out crossTool))
					{
						crossTool.Show();
					}
				}
				else
				{
					crossTool?.Hide();
				}
			}
			catch (Exception ex)
			{
				// Only logged; the checkbox state is not reverted.
				logger.Error("An error occurred while trying to show the red crosshair", ex);
			}
		}
	}
}
