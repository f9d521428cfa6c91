namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_BASEBACKUPCONTROLLER_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_042 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_042", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_042_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_042_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_042_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_042_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_042_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_042_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_042_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_042_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_042_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_042_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_043 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_043", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_043_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_043_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_043_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_043_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_043_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_043_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_043_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_043_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_043_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_043_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_044 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_044", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_044_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_044_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_044_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_044_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_044_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_044_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_044_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_044_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_044_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_044_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_045 {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_045", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_045_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEBACKUPCONTROLLER_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEBACKUPCONTROLLER_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016 {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEGROUPOPERATIONCONTROLLERPROXY_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEINSTANTBOOTCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASEINSTANTBOOTCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEINSTANTBOOTCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEINSTANTBOOTCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEINSTANTBOOTCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEINSTANTBOOTCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEINSTANTBOOTCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEINSTANTBOOTCONTROLLER_001_SOL", resourceCulture);
            }
        }
    }
}
