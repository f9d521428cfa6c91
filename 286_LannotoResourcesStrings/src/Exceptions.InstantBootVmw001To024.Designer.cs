namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_INSTANTBOOT_HYPERV_054_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_054_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_054_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_054_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_054_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_054_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_055 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_055", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_055_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_055_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_057 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_057", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_057_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_057_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_058 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_058", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_058_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_058_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_001 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_001", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_002 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_002", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_003 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_003", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_004 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_004", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_005 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_005", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_006 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_006", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_007 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_007", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_008 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_008", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_009 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_009", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_010 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_010", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_011 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_011", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_012 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_012", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_013 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_013", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_014 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_014", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_015 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_015", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_016 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_016", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_017 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_017", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_018 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_018", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_019 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_019", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_020 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_020", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_021 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_021", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_022 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_022", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_023 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_023", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_024 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_024", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_VMW_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_VMW_024_SOL", resourceCulture);
            }
        }
    }
}
