namespace Lannoto.Common.Testing.Properties {
    
    
    /// <summary>
    ///   The settings of the test environment. An application-scoped value is read from the
    ///   applicationSettings section of the running program's configuration file; without one,
    ///   the default below is used, a folder relative to the working directory.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("TestData")]
        public string TestRootFolder {
            get {
                return ((string)(this["TestRootFolder"]));
            }
        }
    }
}
