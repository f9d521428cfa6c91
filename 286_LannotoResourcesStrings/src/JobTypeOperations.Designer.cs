namespace Lannoto.Resources.Strings {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class JobTypeOperations {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal JobTypeOperations() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Lannoto.Resources.Strings.JobTypeOperations", typeof(JobTypeOperations).Assembly);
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
        
        public static string Backup {
            get {
                return ResourceManager.GetString("Backup", resourceCulture);
            }
        }
        
        public static string DataVerification {
            get {
                return ResourceManager.GetString("DataVerification", resourceCulture);
            }
        }
        
        public static string DiskRestore {
            get {
                return ResourceManager.GetString("DiskRestore", resourceCulture);
            }
        }
        
        public static string FreeSpaceWizard {
            get {
                return ResourceManager.GetString("FreeSpaceWizard", resourceCulture);
            }
        }
        
        public static string HostDisconnected {
            get {
                return ResourceManager.GetString("HostDisconnected", resourceCulture);
            }
        }
        
        public static string InstantBoot {
            get {
                return ResourceManager.GetString("InstantBoot", resourceCulture);
            }
        }
        
        public static string Migrate {
            get {
                return ResourceManager.GetString("Migrate", resourceCulture);
            }
        }
        
        public static string OffsiteBackup {
            get {
                return ResourceManager.GetString("OffsiteBackup", resourceCulture);
            }
        }
        
        public static string RdfOptimization {
            get {
                return ResourceManager.GetString("RdfOptimization", resourceCulture);
            }
        }
        
        public static string Restore {
            get {
                return ResourceManager.GetString("Restore", resourceCulture);
            }
        }
        
        public static string RestoreSandboxRestore {
            get {
                return ResourceManager.GetString("RestoreSandboxRestore", resourceCulture);
            }
        }
        
        public static string Retention {
            get {
                return ResourceManager.GetString("Retention", resourceCulture);
            }
        }
        
        public static string RetentionCleanup {
            get {
                return ResourceManager.GetString("RetentionCleanup", resourceCulture);
            }
        }
        
        public static string SecondaryRemoteRestore {
            get {
                return ResourceManager.GetString("SecondaryRemoteRestore", resourceCulture);
            }
        }
        
        public static string SecondaryRemoteRestoreSandboxRestore {
            get {
                return ResourceManager.GetString("SecondaryRemoteRestoreSandboxRestore", resourceCulture);
            }
        }
        
        public static string SeedToDisk {
            get {
                return ResourceManager.GetString("SeedToDisk", resourceCulture);
            }
        }
        
        public static string SimulateBackup {
            get {
                return ResourceManager.GetString("SimulateBackup", resourceCulture);
            }
        }
        
        public static string Unknown {
            get {
                return ResourceManager.GetString("Unknown", resourceCulture);
            }
        }
        
        public static string Verification {
            get {
                return ResourceManager.GetString("Verification", resourceCulture);
            }
        }
    }
}
