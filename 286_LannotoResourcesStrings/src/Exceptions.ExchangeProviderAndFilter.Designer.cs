namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_EXCHANGEPROVIDER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_013 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_014 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_015 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_016 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_017 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_018 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_019 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_019", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_020 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_020", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_021 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_021", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_022 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_022", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_023 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_023", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_024 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_024", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_025 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_025", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_026 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_026", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_027 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_027", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_001 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_002 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_003 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILETRANSFER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_001 {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_002 {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_078_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_078_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_201 {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_201", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_201_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_201_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_201_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_201_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_201_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_201_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_201_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_201_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_201_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_201_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_411 {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_411", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_411_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_411_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_411_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_411_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_411_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_411_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_411_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_411_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_411_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_411_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_412 {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_412", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_412_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_412_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_412_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_412_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_412_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_412_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_412_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_412_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_412_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_412_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_413 {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_413", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_413_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_413_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_413_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_413_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_413_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_413_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_413_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_413_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_413_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_413_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_781 {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_781", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_781_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_781_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_781_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_781_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_781_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_781_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FILTER_781_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILTER_781_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_001 {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_001", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_002 {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_002", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_FLREXTRACTDIRECTORYOPERATION_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_FLREXTRACTDIRECTORYOPERATION_002_TS", resourceCulture);
            }
        }
    }
}
