namespace Telvanex.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.1.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://banners.instrument-vendor.example/banners.json")]
        public global::System.Uri Banners_ServerUri {
            get {
                return ((global::System.Uri)(this["Banners_ServerUri"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://updates.instrument-vendor.example/capa.json")]
        public global::System.Uri Updates_ServerUri {
            get {
                return ((global::System.Uri)(this["Updates_ServerUri"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://169.254.100.134/")]
        public global::System.Uri SollaNo_ServerUri {
            get {
                return ((global::System.Uri)(this["SollaNo_ServerUri"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://documentation.instrument-vendor.example/capa/{version}")]
        public global::System.Uri Documentation_ServerUri {
            get {
                return ((global::System.Uri)(this["Documentation_ServerUri"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://203.0.113.22/capa/{version}")]
        public global::System.Uri Documentation_ServerUri_DEV {
            get {
                return ((global::System.Uri)(this["Documentation_ServerUri_DEV"]));
            }
        }
    }
}
