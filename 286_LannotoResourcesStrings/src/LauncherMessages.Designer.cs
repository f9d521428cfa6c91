namespace Lannoto.Resources.Strings {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class LauncherMessages {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal LauncherMessages() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lannoto.Resources.Strings.LauncherMessages", typeof(LauncherMessages).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string LannotoManagementToolsFailedToLoad {
            get {
                return ResourceManager.GetString("LannotoManagementToolsFailedToLoad", resourceCulture);
            }
        }
        
        public static string LannotoManagementToolsNotInstalled {
            get {
                return ResourceManager.GetString("LannotoManagementToolsNotInstalled", resourceCulture);
            }
        }
        
        public static string IfyouWishToUseTheLannotoManagementConsolePleaseRunTheLannotoManagementToolsInstallerTheLannotoBackupservicesHaveBeenInstalledAndAreRunningCorrectly {
            get {
                return ResourceManager.GetString("IfyouWishToUseTheLannotoManagementConsolePleaseRunTheLannotoManagementToolsInstallerTheLannotoBackupservicesHaveBeenInstalledAndAreRunningCorrectly", resourceCulture);
            }
        }
        
        public static string LoadingLannotoManagementTools {
            get {
                return ResourceManager.GetString("LoadingLannotoManagementTools", resourceCulture);
            }
        }
        
        public static string String1 {
            get {
                return ResourceManager.GetString("String1", resourceCulture);
            }
        }
        
        public static string TheLannotoManagementConsoleCannotBeOpenedFromAServerCoreMachine {
            get {
                return ResourceManager.GetString("TheLannotoManagementConsoleCannotBeOpenedFromAServerCoreMachine", resourceCulture);
            }
        }
        
        public static string TheManagementConsoleUiToolsCannotBeRunDirectlyOnWindowsServer2008R2Core {
            get {
                return ResourceManager.GetString("TheManagementConsoleUiToolsCannotBeRunDirectlyOnWindowsServer2008R2Core", resourceCulture);
            }
        }
        
        public static string WindowsServer2008R2CoreDetected {
            get {
                return ResourceManager.GetString("WindowsServer2008R2CoreDetected", resourceCulture);
            }
        }
    }
}
