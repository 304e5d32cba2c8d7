using System.Configuration;

namespace Telvanex.PlateEditor.Properties
{
    /// <summary>
    /// The editor's settings. Only LastPlateDir is the user's; the plate file names match the
    /// files the control software loads (PlateLoader).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastPlateDir
        {
            get => (string)this[nameof(LastPlateDir)];
            set => this[nameof(LastPlateDir)] = value;
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("plate")]
        public string PlateFileExtension => (string)this[nameof(PlateFileExtension)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("Plate files (*.plate)|*.plate")]
        public string PlateFileExtensionFilter => (string)this[nameof(PlateFileExtensionFilter)];

        /// <summary>
        /// {version} is replaced by the editor's version.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("Help/{version}/")]
        public string HelpBaseUrl => (string)this[nameof(HelpBaseUrl)];
    }
}
