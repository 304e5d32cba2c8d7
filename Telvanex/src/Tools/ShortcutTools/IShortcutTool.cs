/*
 * A shortcut tool builds its WPF element and has a first-opening hook.
 */
using System.Windows;

namespace Telvanex.Tools.ShortcutTools
{
	public interface IShortcutTool
	{
		UIElement CreateControl();
		void ExecuteOnFirstOpening();
	}
}
