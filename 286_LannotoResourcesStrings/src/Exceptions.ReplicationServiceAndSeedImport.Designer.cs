namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_REPLICATIONALLOWED_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_010 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_010", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_011 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_011", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONCLIENTSTATUSPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONHOSTATTACH_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONHOSTATTACH_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONHOSTATTACH_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONHOSTATTACH_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONHOSTATTACH_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONHOSTATTACH_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONHOSTATTACH_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONHOSTATTACH_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONHOSTATTACH_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONHOSTATTACH_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONHOSTATTACH_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONHOSTATTACH_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSEEDIMPORTCONTROLLER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_003", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_004", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_005 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_006 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_006", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_007 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_007", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_008 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_008", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_009 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_009", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONSERVICE_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONSERVICE_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_002", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_003", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETATTACH_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETATTACH_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_001_ICON", resourceCulture);
            }
        }
    }
}
