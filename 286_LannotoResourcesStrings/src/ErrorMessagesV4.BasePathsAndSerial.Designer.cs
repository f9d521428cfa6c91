namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class ErrorMessagesV4 {

		public static string ALTERR_BASE_FOLDERSEARCH_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDERSEARCH_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDERSEARCH_012 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDERSEARCH_012", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDERSEARCH_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDERSEARCH_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDERSEARCH_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDERSEARCH_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDERSEARCH_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDERSEARCH_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDERSEARCH_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDERSEARCH_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FOLDERSEARCH_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FOLDERSEARCH_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_003 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_003", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_004 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_004", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_005 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_005", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_PATHS_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_PATHS_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_003 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_003", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_004 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_004", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_006 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_006", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_007 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_007", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_009 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_009", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_010 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_010", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_011 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_011", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_013 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_013", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_015 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_015", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_016 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_016", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_016_URL", resourceCulture);
            }
        }

        public static string ALTERR_BASE_SERIAL_017 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_017", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_SERIAL_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_SERIAL_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BOOT_001 {
            get {
                return ResourceManager.GetString("ALTERR_BOOT_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BOOT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BOOT_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BOOT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BOOT_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BOOT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BOOT_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BOOT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BOOT_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BOOT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BOOT_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_001 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_002 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_004 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_005 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_006 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_DATA_FILTER_012 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_013 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_015 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_015_URL", resourceCulture);
            }
        }
    }
}
