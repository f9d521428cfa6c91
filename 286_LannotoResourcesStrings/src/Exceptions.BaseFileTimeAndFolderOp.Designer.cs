namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_BASE_FILEOP_428 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_428", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_428_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_428_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_428_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_428_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_428_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_428_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_428_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_428_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_428_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_428_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_429 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_429", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_429_ICON1 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_429_ICON1", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_429_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_429_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_429_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_429_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_429_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_429_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_429_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_429_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_430 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_430", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_430_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_430_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_430_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_430_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_430_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_430_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_430_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_430_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_430_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_430_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_876 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_876", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_876_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_876_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_876_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_876_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_876_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_876_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_876_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_876_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_876_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_876_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_877 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_877", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_877_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_877_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_877_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_877_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_877_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_877_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_877_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_877_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_877_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_877_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_005 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_005", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_006 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_006", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_007 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_007", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_008 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_008", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_009 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_009", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_010 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_010", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_011 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_011", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_012 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_012", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_013 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_013", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_014 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_014", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_015 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_015", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_016 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_016", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_017 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_017", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_018 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_018", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_019 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_019", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_516 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_516", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_516_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_516_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_516_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_516_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_516_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_516_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_516_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_516_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_516_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_516_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_517 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_517", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_517_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_517_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_517_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_517_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_517_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_517_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_517_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_517_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILETIME_517_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILETIME_517_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_007 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_007", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_008 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_008", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_010 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_010", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_019 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_019", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDEROP_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDEROP_019_SHOW", resourceCulture);
            }
        }
    }
}
