namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_010 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_011 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_012 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_013 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_014 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_015 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_016 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_017 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_018 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_019 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_019", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTCONTROLLER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTCONTROLLER_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_003 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_004 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_005 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_006 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_007 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_008 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_009 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDIMPORTER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDIMPORTER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDINGDATATRANSFERPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SEEDINGDATATRANSFERPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDINGDATATRANSFERPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SEEDINGDATATRANSFERPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDINGDATATRANSFERPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SEEDINGDATATRANSFERPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDINGDATATRANSFERPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDINGDATATRANSFERPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDINGDATATRANSFERPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SEEDINGDATATRANSFERPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SEEDINGDATATRANSFERPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SEEDINGDATATRANSFERPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SERVICEVERSION_001 {
            get {
                return ResourceManager.GetString("ALTERR_SERVICEVERSION_001", resourceCulture);
            }
        }
        
        public static string ALTERR_SERVICEVERSION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SERVICEVERSION_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SERVICEVERSION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SERVICEVERSION_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_001 {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_001", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_002 {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_002", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_003 {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_003", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SESSION_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SESSION_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_001 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_001", resourceCulture);
            }
        }
    }
}
