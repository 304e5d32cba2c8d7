/*
 * Builds a fixed checklist for preparing the system: plain check boxes for each step and one
 * button labelled for setting the potential, added to one panel one after another. The class is
 * marked Obsolete. Unlike the other shortcuts, its constructor takes the worktable, instrument
 * controller and navigation functions directly instead of IRequiredByShortcuts.
 */
using System.Windows;
using System.Windows.Controls;

namespace Telvanex.Tools.ShortcutTools
{
	[Obsolete("This was used for demonstration purposes (2024-11).")]
	public class Sop2_SystemPreparationShortcut : BaseShortcut, IShortcutTool
	{
		private readonly Telvanex.Worktable.Worktable Worktable;
		private readonly Telvanex.InstrumentController.InstrumentController InstrumentController;
		private readonly FunctionsForNavigation FuncNavigation;

		public Sop2_SystemPreparationShortcut(Telvanex.Worktable.Worktable worktable, Telvanex.InstrumentController.InstrumentController instrumentController, FunctionsForNavigation funcNavigation)
		{
			Worktable = worktable;
			InstrumentController = instrumentController;
			FuncNavigation = funcNavigation;
		}

		public void ExecuteOnFirstOpening()
		{
		}

		public UIElement CreateSop_Header(string headerText)
		{
			return new Label { Content = headerText };
		}

		public UIElement CreateSop_CheckItem(string text)
		{
			return new CheckBox { Content = text };
		}

		/// <summary>
		/// The check boxes get no handlers, so their ticks are kept only in the UI and are not read
		/// back by this class.
		/// </summary>
		public UIElement CreateControl()
		{
			var panel = CreateDockPanel();

			DockChildControl(panel, CreateSop_CheckItem("Write down taken action"));
			DockChildControl(panel, CreateSop_CheckItem("Check flow"));
			DockChildControl(panel, CreateSop_CheckItem("Clean printing chamber"));
			var btn = new Button();
			btn.Content = "Set pot -0.5V";
			btn.Click += BtnSetPot_Click;
			DockChildControl(panel, btn);
			DockChildControl(panel, CreateSop_CheckItem("Write down potential, current"));
			DockChildControl(panel, CreateSop_CheckItem("Insert substrate"));
			DockChildControl(panel, CreateSop_CheckItem("Change substrate name in CAPA"));

			return panel;
		}
		private void BtnRefill_Click(object sender, RoutedEventArgs e)
		{
		}
		private void BtnNew_Click(object sender, RoutedEventArgs e)
		{
		}

		private void BtnSetPot_Click(object sender, RoutedEventArgs e)
		{

		}
		public override void IsShortcutEnabled(bool isEnabled)
		{
		}
	}
}
