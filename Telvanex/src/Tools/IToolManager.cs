using System.Windows;

namespace Telvanex.Tools
{
	/// <summary>
	/// Interface for a Tool. A Tool is a special TelvaNex component that can be displayed in Floating Windows or dockable windows (to be done).
	/// </summary>
	internal interface IToolManager
	{
		/// <summary>
		/// The ContentControl associated with this tool.
		/// </summary>
		UIElement View { get; }
	}
}
