namespace Lannoto.Resources.Strings {
    public partial class ErrorMessagesV4 {
        
        public static string ALTERR_HARD_DRIVE_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_020 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_020", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_021 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_021", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_022 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_022", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_023 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_023", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_024 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_024", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_025 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_025", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_026 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_026", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_026_URL", resourceCulture);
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
        
        public static string ALTERR_HARD_DRIVE_028 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_028", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_029 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_029", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_030 {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_030", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HARD_DRIVE_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_HARD_DRIVE_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_001 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_002 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_003 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_004 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_005 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_005", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_007 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_007", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_008 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_008", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_009 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_009", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_011 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_011", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_012 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_012", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_013 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_013", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_033 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_033", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_033_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_033_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_033_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_034 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_034", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_034_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_034_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_050 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_050", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_050_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_050_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_050_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_050_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_050_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_050_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_050_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_050_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_050_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_050_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_051 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_051", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_051_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_051_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_051_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_051_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_051_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_051_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_051_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_051_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_051_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_051_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_052 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_052", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_052_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_052_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_052_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_052_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_052_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_052_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_052_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_052_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_052_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_052_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_100 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_100", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_100_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_100_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_100_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_100_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_100_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_100_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_100_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_100_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_100_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_100_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_101 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_101", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_101_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_101_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_101_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_101_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_101_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_101_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_101_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_101_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_101_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_101_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_103 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_103", resourceCulture);
            }
        }
    }
}
