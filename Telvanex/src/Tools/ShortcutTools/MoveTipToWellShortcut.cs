/*
 * Adds a button and a drop-down of twelve wells, A1 to C4. Clicking switches to the bottom camera
 * and sends the navigation move command to the chosen well on the right plate. GetPosFromWellName
 * turns the selected text into plate millimetres from only its first two characters, so labels
 * such as "(PC)" do not affect the position. Clicks are ignored unless the right plate reports
 * itself as a 12-well plate.
 */
using System.Windows;
using System.Windows.Controls;
using Telvanex.Base.Plates;

namespace Telvanex.Tools.ShortcutTools
{
	public class MoveTipToWellShortcut : BaseShortcut, IShortcutTool
	{
		private readonly Worktable.Worktable Worktable;
		private readonly InstrumentController.InstrumentController InstrumentController;
		private readonly FunctionsForNavigation FuncNavigation;

		public MoveTipToWellShortcut(IRequiredByShortcuts requiredByShortcuts)
		{
			Worktable = requiredByShortcuts.Worktable;
			InstrumentController = requiredByShortcuts.InstrumentController;
			FuncNavigation = requiredByShortcuts.FuncNavigation;
		}

		public void ExecuteOnFirstOpening()
		{
		}

		ComboBox ListOfWells;
		private DockPanel panel;

		private object CreateToolTip()
		{
			var toolTip = new ToolTip();

			var stackPanel = new StackPanel { Orientation = Orientation.Vertical };
			stackPanel.Children.Add(CreateToolTipLine("1. Switch to bottom camera"));
			stackPanel.Children.Add(CreateToolTipLine("2. Move the tip to the selected well"));

			toolTip.Content = stackPanel;
			return toolTip;
		}

		public UIElement CreateControl()
		{
			panel = CreateDockPanel();

			// Inner panel: by WPF DockPanel defaults the button docks left and the combo box, as
			// last child, fills the rest.
			var dockPanel = new DockPanel();

			var btn = CreateShortcutButton("Iontip into Well");
			btn.Click += Btn_Click;
			btn.ToolTip = CreateToolTip();
			dockPanel.Children.Add(btn);

			ListOfWells = new ComboBox();
			ListOfWells.Items.Add("A1");
			ListOfWells.Items.Add("A2 (H2O+)");
			ListOfWells.Items.Add("A3 (Empty)");
			ListOfWells.Items.Add("A4 (H2O)");
			ListOfWells.Items.Add("B1");
			ListOfWells.Items.Add("B2 (PC)");
			ListOfWells.Items.Add("B3 (Empty)");
			ListOfWells.Items.Add("B4 (H2O)");
			ListOfWells.Items.Add("C1");
			ListOfWells.Items.Add("C2 (PC)");
			ListOfWells.Items.Add("C3 (Empty)");
			ListOfWells.Items.Add("C4 (H2O+IPA)");
			// Starting with A1 selected keeps SelectedItem non-null, which the click's cast and
			// character indexing rely on.
			ListOfWells.SelectedIndex = 0;
			dockPanel.Children.Add(ListOfWells);

			DockChildControl(panel, dockPanel);

			return panel;
		}

		public override void IsShortcutEnabled(bool isEnabled)
		{
			panel.IsEnabled = isEnabled;
		}

		PlatePos2D GetPosFromWellName(string wellName)
		{
			// Row letter and column digit of the well name give the offset from the first well, in millimeters
			double x0 = 23.5;
			double y0 = 15.8;

			var x = Shared.Units.Length.FromMillimeter(x0 + (wellName[1] - '1') * 27);
			// Rows run the other way, so A gives 15.8 + 2*27 = 69.8 mm and C gives 15.8 mm. For
			// example, "B3 (Empty)" gives x = 23.5 + 2*27 = 77.5 mm and y = 15.8 + 27 = 42.8 mm.
			var y = Shared.Units.Length.FromMillimeter(y0 + (2 - (wellName[0] - 'A')) * 27);

			return new PlatePos2D(x, y);
		}

		void Btn_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			if (!Worktable.RightPlate.Is12WellPlate)
				return;

			/// CAMERA CHANGE
			InstrumentController.ToCam(Settings.CameraPositions.Bottom);

			/// MOVE TO SELECTED WELL
			var pos = GetPosFromWellName((string)ListOfWells.SelectedItem);
			// The well position is taken on the right plate, the same plate the guard checked.
			var args = new Controls.PlatePresenter.PlateMoveRequestArgs(Worktable.RightPlate, pos, snap: true);
			FuncNavigation.GetMoveCommand().Execute(args);
		}
	}
}
