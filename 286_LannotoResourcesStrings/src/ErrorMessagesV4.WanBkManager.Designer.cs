namespace Lannoto.Resources.Strings {
    public partial class ErrorMessagesV4 {
        
        public static string ALTERR_VERIFICATION_011 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_011", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_012 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_012", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_013 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_013", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_014 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_014", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_015 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_015", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_200 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_200", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_200_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_200_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_200_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_200_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_200_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_200_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_200_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_200_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_200_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_200_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_007 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_008 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_009 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_010 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_011 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_012 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_013 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_014 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_015 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_016 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_017 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_018 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_019 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_019", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_020 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_020", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_021 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_021", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_022 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_022", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_024 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_024", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_025 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_025", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_026 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_026", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_027 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_027", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_028 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_028", resourceCulture);
            }
        }
    }
}
