/*
 * Adds a button that puts the active camera driver into fixed settings: auto gain off, gain zero,
 * and auto exposure off with a set exposure time. The button is enabled only while the top camera
 * is active, updated from the instrument controller's CameraChanged event. Its tooltip is swapped
 * on every enabled change so a disabled button explains why. Failures are logged and shown in an
 * error message box.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Controls.Dialogs;
using Telvanex.Settings;
using Telvanex.Shared.Data;
using Telvanex.Shared.Logging;
using Telvanex.Shared.Units;

namespace Telvanex.Tools.ShortcutTools
{
	public class ResetTopCameraParametersShortcut2 : BaseShortcut, IShortcutTool
	{
		DockPanel panel;
		private readonly log4net.ILog logger;
		IRequiredByShortcuts requiredByShortcuts;
		Button btn;

		public ResetTopCameraParametersShortcut2(IRequiredByShortcuts requiredByShortcuts)
		{
			this.requiredByShortcuts = requiredByShortcuts;
			logger = LogFactory.GetLogger(typeof(ResetTopCameraParametersShortcut2));
		}

		public void ExecuteOnFirstOpening()
		{
		}

		public UIElement CreateControl()
		{
			btn = CreateShortcutButton("Reset Top Camera Parameters");
			btn.Click += Btn_Click;
			btn.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
			btn.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;

			var toolTip = new ToolTip();
			var stackPanel = new StackPanel { Orientation = Orientation.Vertical };
			stackPanel.Children.Add(CreateToolTipLine("1. Disables auto gain and sets the gain to zero"));
			stackPanel.Children.Add(CreateToolTipLine("2. Disables auto exposure and sets the exposure time"));
			toolTip.Content = stackPanel;
			btn.ToolTip = toolTip;

			// The handler writes to btn, so the subscription comes after btn is created.
			requiredByShortcuts.InstrumentController.CameraChanged += InstrumentController_CameraChanged;

			panel = new DockPanel();

			// Rebuilds the tooltip on each enabled-state change: the step list when enabled, the
			// top-camera notice when disabled. The button starts enabled, so the tooltip set above
			// is the one in effect until the first change.
			btn.IsEnabledChanged += (s, e) =>
			{
				if (btn.IsEnabled)
				{
					var toolTip = new ToolTip();
					var stackPanel = new StackPanel { Orientation = Orientation.Vertical };
					stackPanel.Children.Add(CreateToolTipLine("1. Disables auto gain and sets the gain to zero"));
					stackPanel.Children.Add(CreateToolTipLine("2. Disables auto exposure and sets the exposure time"));
					toolTip.Content = stackPanel;
					btn.ToolTip = toolTip;
				}
				else
				{
					var toolTip = new ToolTip();
					var stackPanel = new StackPanel { Orientation = Orientation.Vertical };
					stackPanel.Children.Add(CreateToolTipLine("1. Disabled when the top camera is inactive"));
					toolTip.Content = stackPanel;
					btn.ToolTip = toolTip;
				}
			};

			// Without this, WPF would not show the notice tooltip on a disabled button.
			ToolTipService.SetShowOnDisabled(btn, true);

			DockChildControl(panel, btn);

			return panel;
		}

		void InstrumentController_CameraChanged(object sender, EventArgs e)
		{
			// Invoke runs the update synchronously on the UI dispatcher, as WPF requires for
			// changing btn.
			App.Current.Dispatcher.Invoke(() =>
			{
				// Any camera other than Top disables the button.
				btn.IsEnabled = requiredByShortcuts.InstrumentController.ActiveCamera == CameraPositions.Top;
			});
		}

		private void Btn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// The three driver calls run in order; if one throws, the settings already applied
				// stay in place.
				requiredByShortcuts.DeviceManager.VideoFeed.ActiveDriver.SetAutoGain(OnOff.Off);
				requiredByShortcuts.DeviceManager.VideoFeed.ActiveDriver.SetGain(0);
				requiredByShortcuts.DeviceManager.VideoFeed.ActiveDriver.DisableAutoExposureAndSetExposure(Time.FromMilliseconds(2.3));
			}
			catch (Exception ex)
			{
				logger.Error("Top Camera Parameters are reset", ex);
				App.Current.Dispatcher.Invoke(() =>
				{
					CustomMessageBox.Show("Error", ex.ToString(), "Top Camera Parameters are reset ", MessageBoxButton.OK, CustomMessageBoxImage.Error);
				});
			}
		}

		public override void IsShortcutEnabled(bool isEnabled)
		{
			panel.IsEnabled = isEnabled;
		}
	}
}
