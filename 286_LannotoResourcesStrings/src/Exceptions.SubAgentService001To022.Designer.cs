namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_SUBAGENTINSTALLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTINSTALLER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTPROXY_001 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTPROXY_001", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTPROXY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTPROXY_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTPROXY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTPROXY_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTPROXY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTPROXY_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTPROXY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTPROXY_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTPROXY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTPROXY_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_001 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_002 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_003 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_003", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_004 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_004", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_005 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_006 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_006", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_007 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_007", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_008 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_008", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_009 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_009", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_010 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_010", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_011 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_011", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_012 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_012", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_013 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_013", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_014 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_014", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_015 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_015", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_016 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_016", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_017 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_017", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_018 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_018", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_019 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_019", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_020 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_020", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_021 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_021", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_022 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_022", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_022_URL", resourceCulture);
            }
        }
    }
}
