/*
 * Adds a button that switches the instrument to the bottom camera and then sends the navigation
 * move command to the origin of the single pattern on the left plate. The worktable, instrument
 * controller and navigation functions come from IRequiredByShortcuts in the constructor.
 * CreateControl builds the panel and must run before IsShortcutEnabled, which writes to it. A
 * click that fails the plate and pattern guard does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telvanex.Base.Plates;

namespace Telvanex.Tools.ShortcutTools
{
	public class MoveTipToCenterOfPrintingChamberShortcut : BaseShortcut, IShortcutTool
	{
		private readonly Telvanex.Worktable.Worktable WorkTable;
		private readonly Telvanex.InstrumentController.InstrumentController InstrumentController;
		private readonly FunctionsForNavigation FuncNavigation;

		public MoveTipToCenterOfPrintingChamberShortcut(IRequiredByShortcuts requiredByShortcuts)
		{
			WorkTable             = requiredByShortcuts.Worktable;
			InstrumentController  = requiredByShortcuts.InstrumentController;
			FuncNavigation        = requiredByShortcuts.FuncNavigation;
		}

		public void ExecuteOnFirstOpening()
		{
		}

		/// <summary>
		/// Set only by CreateControl; IsShortcutEnabled dereferences it without a null check.
		/// </summary>
		private DockPanel panel;

		private object CreateToolTip()
		{
			var toolTip = new ToolTip();

			var stackPanel = new StackPanel { Orientation = Orientation.Vertical };
			stackPanel.Children.Add(CreateToolTipLine("1. Switch to bottom camera"));
			stackPanel.Children.Add(CreateToolTipLine("2. Move the tip to the printing chamber"));

			toolTip.Content = stackPanel;
			return toolTip;
		}

		public UIElement CreateControl()
		{
			panel = CreateDockPanel();

			var btn = CreateShortcutButton("Iontip into Chamber");
			btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
			btn.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
			btn.Click += Btn_Click;
			btn.ToolTip = CreateToolTip();

			DockChildControl(panel, btn);

			return panel;
		}

		public override void IsShortcutEnabled(bool isEnabled)
		{
			panel.IsEnabled = isEnabled;
		}

		void Btn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			var plate = WorkTable.LeftPlate as UserPlate;
			var pattern = plate?.Layers.SingleOrDefault()?.Patterns.SingleOrDefault();
			// A null pattern makes both comparisons true, so the click returns here. That happens
			// when the left plate is not a UserPlate or has no layer or pattern. It also returns
			// for any repetition other than one, e.g. XRepetition 1 and YRepetition 3.
			if (pattern?.XRepetition != 1 || pattern?.YRepetition != 1)
				return;

			/// CAMERA CHANGE
			InstrumentController.ToCam(Settings.CameraPositions.Bottom);

			/// MOVE TO CENTER OF PRINTING CHAMBER
			var pos = Shape.GetOrigin(pattern, 1, 1);
			// Indices 1,1 fit the one-by-one repetition the guard above requires.
			var args = new Controls.PlatePresenter.PlateMoveRequestArgs(plate, pos, snap: true);
			FuncNavigation.GetMoveCommand().Execute(args);
		}
	}
}
