namespace QuavaVex.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "12.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int MessagesInHttpBatch {
            get {
                return ((int)(this["MessagesInHttpBatch"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int DbSizeAcquistionThreshold {
            get {
                return ((int)(this["DbSizeAcquistionThreshold"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::QuavaVex.AbTest UseJwsAbTest {
            get {
                return ((global::QuavaVex.AbTest)(this["UseJwsAbTest"]));
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        public global::QuavaVex.AbTest UseAlvavikAbTest {
            get {
                return ((global::QuavaVex.AbTest)(this["UseAlvavikAbTest"]));
            }
        }
    }
}
