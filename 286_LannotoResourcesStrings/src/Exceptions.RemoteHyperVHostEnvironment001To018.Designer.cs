namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_TS", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEDATAVERIFICATIONCONTROLLER_011_URL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_TS", resourceCulture);
            }
        }
    }
}
