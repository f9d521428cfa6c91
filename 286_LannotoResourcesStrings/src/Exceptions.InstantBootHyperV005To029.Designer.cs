namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_INSTANTBOOT_HYPERV_005 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_005", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_006 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_006", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_007 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_007", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_008 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_008", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_009 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_009", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_010 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_010", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_011 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_011", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_012 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_012", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_013 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_013", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_014 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_014", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_015 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_015", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_016 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_016", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_017 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_017", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_018 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_018", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_019 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_019", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_020 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_020", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_021 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_021", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_022 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_022", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_023 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_023", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_024 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_024", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_025 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_025", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_026 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_026", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_027 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_027", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_028 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_028", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_029 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_029", resourceCulture);
            }
        }
    }
}
