namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_SNAPSHOTJOBMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_005", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_006", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_007 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_007", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_008 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_008", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_009 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_009", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_010 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_010", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_011 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_011", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_012 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_012", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_012_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_013 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_013", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_013_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_014 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_014", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_014_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_001 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_001", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_002 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_002", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_003 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_003", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_004 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_004", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_005 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_005", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_006 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_006", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_007 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_007", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_008 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_008", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_008_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_009 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_009", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_009_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_009_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_009_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_010 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_010", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_010_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_010_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_010_TS", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTQUEUEWCF_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTQUEUEWCF_010_URL", resourceCulture);
            }
        }

        public static string ALTERR_SPECIAL_BACKUP_CONTROLLER_1000 {
            get {
                return ResourceManager.GetString("ALTERR_SPECIAL_BACKUP_CONTROLLER_1000", resourceCulture);
            }
        }

        public static string ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_TS {
            get {
                return ResourceManager.GetString("ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_TS", resourceCulture);
            }
        }

        public static string ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_URL {
            get {
                return ResourceManager.GetString("ALTERR_SPECIAL_BACKUP_CONTROLLER_1000_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_004 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_004", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_005 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_005", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_006 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_006", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_007 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_007", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_017 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_017", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_017_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_017_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_017_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_017_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_017_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_105 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_105", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_105_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_105_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_105_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_105_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_105_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_105_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_105_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_105_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_105_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_105_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_106 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_106", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_106_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_106_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_106_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_106_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_106_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_106_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_106_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_106_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_106_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_106_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_201 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_201", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_201_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_201_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_201_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_201_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_201_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_201_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_201_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_201_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_201_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_201_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_202 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_202", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_202_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_202_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_202_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_202_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_202_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_202_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_202_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_202_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_202_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_202_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_204 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_204", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_204_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_204_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_204_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_204_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_204_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_204_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_204_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_204_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_204_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_204_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_555 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_555", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_555_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_555_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_555_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_555_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_555_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_555_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_555_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_555_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_555_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_555_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_577 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_577", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_577_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_577_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_577_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_577_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_577_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_577_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_577_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_577_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITE_577_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITE_577_URL", resourceCulture);
            }
        }
    }
}
