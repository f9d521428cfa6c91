namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_004 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_004", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_005 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_005", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_006 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_006", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_007 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_007", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_008 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_008", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_REPLICATION_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_REPLICATION_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_001 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_001", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_004 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_004", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_005 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_005", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_006 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_006", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_008 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_008", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_009 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_009", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_010 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_010", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_011 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_011", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_012 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_012", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_013 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_013", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_014 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_014", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_015 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_015", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_016 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_016", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_017 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_017", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_018 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_018", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_019 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_019", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_020 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_020", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_021 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_021", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_022 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_022", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_023 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_023", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_024 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_024", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_025 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_025", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_026 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_026", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_027 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_027", resourceCulture);
            }
        }
    }
}
