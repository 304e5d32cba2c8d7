/*
 * Adds a "Move to Sample View" button that switches to the top camera and sends the navigation
 * move command to the origin of the single pattern on the left plate. It uses the same guard and
 * move steps as the bottom-camera tip shortcut, differing in the camera chosen and in button
 * layout. Dependencies come from IRequiredByShortcuts, and the panel exists only after
 * CreateControl.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telvanex.Base.Plates;

namespace Telvanex.Tools.ShortcutTools
{
	public class MoveTopCamToCenterOfPrintingChamberShortcut : BaseShortcut, IShortcutTool
	{
		private readonly Telvanex.Worktable.Worktable WorkTable;
		private readonly Telvanex.InstrumentController.InstrumentController InstrumentController;
		private readonly FunctionsForNavigation FuncNavigation;

		public MoveTopCamToCenterOfPrintingChamberShortcut(IRequiredByShortcuts requiredByShortcuts)
		{
			WorkTable             = requiredByShortcuts.Worktable;
			InstrumentController  = requiredByShortcuts.InstrumentController;
			FuncNavigation        = requiredByShortcuts.FuncNavigation;
		}

		private object CreateToolTip()
		{
			var toolTip = new ToolTip();

			var stackPanel = new StackPanel { Orientation = Orientation.Vertical };
			stackPanel.Children.Add(CreateToolTipLine("1. Switch to top camera"));
			stackPanel.Children.Add(CreateToolTipLine("2. Move the top camera to the printing chamber"));

			toolTip.Content = stackPanel;
			return toolTip;
		}

		/// <summary>
		/// Assigned in CreateControl; IsShortcutEnabled needs it set first.
		/// </summary>
		DockPanel panel;

		public UIElement CreateControl()
		{
			panel = CreateDockPanel();

			var btn = CreateShortcutButton("Move to Sample View");
			btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
			btn.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
			btn.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
			btn.Click += Btn_Click;
			btn.ToolTip = CreateToolTip();

			DockChildControl(panel, btn);
			return panel;
		}

		public void ExecuteOnFirstOpening()
		{
		}

		public override void IsShortcutEnabled(bool isEnabled)
		{
			panel.IsEnabled = isEnabled;
		}

		void Btn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			var plate = WorkTable.LeftPlate as UserPlate;
			var pattern = plate?.Layers.SingleOrDefault()?.Patterns.SingleOrDefault();
			// Returns unless the left plate is a UserPlate with one layer holding one pattern
			// repeated exactly once along X and Y. A null pattern fails this check too, since null
			// != 1 is true.
			if (pattern?.XRepetition != 1 || pattern?.YRepetition != 1)
				return;

			/// CAMERA CHANGE
			InstrumentController.ToCam(Settings.CameraPositions.Top);

			/// MOVE TO CENTER OF PRINTING CHAMBER
			var pos = Shape.GetOrigin(pattern, 1, 1);
			// Indices 1,1 fit the one-by-one repetition required above.
			var args = new Controls.PlatePresenter.PlateMoveRequestArgs(plate, pos, snap: true);
			FuncNavigation.GetMoveCommand().Execute(args);
		}
	}
}
