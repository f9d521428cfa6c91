namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_DBCONT_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_013 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_013", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_014 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_014", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_044 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_044", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_044_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_044_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_044_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_044_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_044_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_044_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_044_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_044_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_044_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_044_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_103 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_103", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_104 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_104", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_104_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_113 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_113", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_113_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_113_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_113_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_113_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_113_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_113_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_113_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_113_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_113_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_113_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_133 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_133", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_133_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_133_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_133_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_133_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_133_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_133_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_133_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_133_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_133_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_133_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_141 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_141", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_141_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_141_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_141_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_141_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_141_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_141_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_141_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_141_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONT_141_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_141_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_333 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_333", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_333_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_333_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_333_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_333_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_333_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_333_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_333_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_333_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_333_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_333_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_334 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_334", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_334_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_334_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_334_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_334_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_334_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_334_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_334_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_334_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_334_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_334_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_335 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_335", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_335_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_335_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_335_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_335_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_335_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_335_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_335_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_335_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_335_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_335_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_336 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_336", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_336_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_336_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_336_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_336_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_336_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_336_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_336_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_336_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_336_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_336_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_337 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_337", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_337_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_337_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_337_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_337_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_337_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_337_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_337_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_337_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DBCONTROLLER_337_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONTROLLER_337_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_001 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_002 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_002", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_003 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_003", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_004 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_004", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_005 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_005", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_007 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_007", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_008 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_008", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_009 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_009", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_010 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_010", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_011 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_011", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_012 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_012", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_013 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_013", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_014 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_014", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_015 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_015", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_016 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_016", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_017 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_017", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_018 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_018", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_019 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_019", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_020 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_020", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_021 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_021", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_022 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_022", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_023 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_023", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_024 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_024", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_025 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_025", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_026 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_026", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_027 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_027", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_028 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_028", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_029 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_029", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_030 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_030", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_030_SHOW", resourceCulture);
            }
        }
    }
}
