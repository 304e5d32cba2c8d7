using Telvanex.Actions.Print3D;
using Telvanex.Classes;
using Telvanex.Controls;
using Telvanex.InstrumentController;
using Telvanex.Settings;
using Telvanex.Worktable;

namespace Telvanex.Tools.ShortcutTools
{
	/// <summary>
	/// Meant to be implemented by MainViewModel.
	/// This interface is a work around because ShortcutTool can't use MainViewModel as a property type.
	/// </summary>
	public interface IRequiredByShortcuts
	{
		/// <summary>
		/// Exposes the services a shortcut tool may need through one object. Each property is
		/// get-only, so tools read these services and do not replace them.
		/// </summary>
		FunctionsForNavigation FuncNavigation	{ get; }
        /// <summary>
        /// Type names are qualified because the property names equal the type names.
        /// </summary>
        InstrumentController.InstrumentController InstrumentController { get; }
        MappingAction MappingAction { get; }
        PotentiostatToolVM PotentiostatVM { get; }
        Worktable.Worktable Worktable { get; }
        SettingsHandler Settings { get; }
        ToolPool ToolPool { get; }
        Devices.DeviceManager DeviceManager { get; }
        EnvironmentModel EnvironmentModel { get; }
        ScriptManagerVM ScriptManagerVM { get; }
        SubstrateNameClass SubstrateNameClass { get; }
        ImageProcessingClass ImageProcessingClass { get; }
        Controls.VideoViewVM VideoControlVM { get;}
    }
}
