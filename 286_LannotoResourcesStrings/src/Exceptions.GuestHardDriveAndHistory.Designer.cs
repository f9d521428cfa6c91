namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_GUESTHELPEROPERATIONS_011 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTHELPEROPERATIONS_011", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTHELPEROPERATIONS_012 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTHELPEROPERATIONS_012", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTHELPEROPERATIONS_013 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTHELPEROPERATIONS_013", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTHELPEROPERATIONS_014 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTHELPEROPERATIONS_014", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTHELPEROPERATIONS_015 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTHELPEROPERATIONS_015", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTHELPEROPERATIONS_016 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTHELPEROPERATIONS_016", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTHELPEROPERATIONS_017 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTHELPEROPERATIONS_017", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_001 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_001", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_002 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_002", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTOPERATIONS_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_GUESTOPERATIONS_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_010 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_012 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_013 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_014 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_015 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_016 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_017 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_GUESTPROVIDER_018 {
            get {
                return ResourceManager.GetString("ALTERR_GUESTPROVIDER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_002 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_014 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_014", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_015 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_015", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_016 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_016", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_017 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_017", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_027 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_027", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_010 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_012 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_013 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_014 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_014_URL", resourceCulture);
            }
        }
    }
}
