namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_002", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_003", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_004", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETFILEUPLOADER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETFILEUPLOADER_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_001", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_002", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_003", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_004", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETMANAGER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETMANAGER_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETPROVIDER_001", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETPROVIDER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETPROVIDER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETPROVIDER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETPROVIDER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTARGETPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTARGETPROVIDER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_001", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_002", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_003", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_004", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_005 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_005", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_006 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_006", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_007 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_007", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_008 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_008", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_008_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_009 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_009", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_009_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_009_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_009_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_010 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_010", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_010_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_010_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_010_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_010_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_011 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_011", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_011_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_011_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_011_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_011_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_012 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_012", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_012_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_012_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_012_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_012_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_012_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_013 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_013", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_013_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_013_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_013_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_013_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_013_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_014 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_014", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_014_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_014_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_014_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_014_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_014_URL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_015 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_015", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_015_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_015_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_015_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_015_TS", resourceCulture);
            }
        }

        public static string ALTERR_REPLICATIONTRANSMITTER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONTRANSMITTER_015_URL", resourceCulture);
            }
        }
    }
}
