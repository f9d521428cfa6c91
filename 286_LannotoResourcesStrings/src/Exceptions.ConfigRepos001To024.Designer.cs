namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_CFG_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CFG_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CFG_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CFG_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_CFG_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_CFG_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIG_CANNOTMAPUSER_007 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIG_CANNOTMAPUSER_007", resourceCulture);
            }
        }

        public static string ALTERR_CONFIG_CANNOTMAPUSER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIG_CANNOTMAPUSER_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIG_CANNOTMAPUSER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIG_CANNOTMAPUSER_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIG_CANNOTMAPUSER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIG_CANNOTMAPUSER_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIG_CANNOTMAPUSER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIG_CANNOTMAPUSER_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIG_CANNOTMAPUSER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIG_CANNOTMAPUSER_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_006", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_007", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_008", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_009", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGBACKUPCONTROLLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGBACKUPCONTROLLER_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGCONTEXT_001 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGCONTEXT_001", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGCONTEXT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGCONTEXT_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGCONTEXT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGCONTEXT_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGCONTEXT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGCONTEXT_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGCONTEXT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGCONTEXT_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGCONTEXT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGCONTEXT_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_001 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_001", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_002 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_002", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_003 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_003", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_004 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_004", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_005 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_005", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_006 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_006", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_007 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_007", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_008 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_008", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_008_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_009 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_009", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_009_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_009_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_009_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_010 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_010", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_010_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_010_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_010_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_010_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_011 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_011", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_011_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_011_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_011_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_011_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_012 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_012", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_012_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_012_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_012_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_012_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_012_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_013 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_013", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_013_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_013_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_013_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_013_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_013_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_014 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_014", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_014_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_014_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_014_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_014_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_014_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_015 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_015", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_015_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_015_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_015_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_015_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_015_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_016 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_016", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_016_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_016_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_016_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_016_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_016_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_017 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_017", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_017_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_017_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_017_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_017_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_017_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_018 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_018", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_018_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_018_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_018_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_018_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_018_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_019 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_019", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_019_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_019_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_019_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_019_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_019_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_020 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_020", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_020_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_020_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_020_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_020_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_020_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_021 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_021", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_021_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_021_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_021_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_021_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_021_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_022 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_022", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_022_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_022_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_022_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_022_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_022_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_023 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_023", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_023_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_023_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_023_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_023_TS", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_023_URL", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_024 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_024", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_024_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CONFIGREPOS_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_024_SHOW", resourceCulture);
            }
        }
    }
}
