namespace Lannoto.Resources.Strings {
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {
        
        public static string ALTERR_KILLLIST_DB_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_002 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_002", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_003 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_003", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_004 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_004", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_005 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_005", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_006 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_006", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_007 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_007", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_008 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_008", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_009 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_009", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_001 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_001", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_003 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_003", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_004 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_004", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_005 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_005", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_007 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_007", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_009 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_009", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_010 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_010", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_012 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_012", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_014 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_014", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_016 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_016", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_017 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_017", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_019 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_019", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_021 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_021", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_022 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_022", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_024 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_024", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_025 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_025", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_026 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_026", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_027 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_027", resourceCulture);
            }
        }
    }
}
