namespace RenroTix.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.FeatureFlagsDesigner.FeatureFlagsSingleFileGenerator", "11.0.0.0")]
    internal sealed partial class FeatureFlags : global::System.Configuration.ApplicationSettingsBase {
        private static FeatureFlags defaultInstance = ((FeatureFlags)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new FeatureFlags())));
        
        public static FeatureFlags Default {
            get {
                return defaultInstance;
            }
        }
    }
}
