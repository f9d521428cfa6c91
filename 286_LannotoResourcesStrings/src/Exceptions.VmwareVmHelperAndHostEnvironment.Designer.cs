namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_VMWAREVMHELPER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_012 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_013 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_014 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_015 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_016 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_017 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_018 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_019 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_019", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_020 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_020", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_021 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_021", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_022 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_022", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_023 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_023", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_024 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_024", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_025 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_025", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_026 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_026", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_027 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_027", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREVMHELPER_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREVMHELPER_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWARHOSTENVIRONMENT_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARHOSTENVIRONMENT_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_001 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_002 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_003 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_004 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_005 {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VOLUMEBITMAPSTORE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VOLUMEBITMAPSTORE_005_ICON", resourceCulture);
            }
        }
    }
}
