namespace Lannoto.Resources.Strings {
    
    
    public partial class Exceptions {
        
        public static string ALTERR_DISKMOUNTRESTORE_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_014 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_014", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_015 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_015", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DOWNLOAD_NONRETRYABLE_999 {
            get {
                return ResourceManager.GetString("ALTERR_DOWNLOAD_NONRETRYABLE_999", resourceCulture);
            }
        }
        
        public static string ALTERR_DOWNLOADQUEUE_001 {
            get {
                return ResourceManager.GetString("ALTERR_DOWNLOADQUEUE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DOWNLOADQUEUE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DOWNLOADQUEUE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DRIVEPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_DRIVEPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DRIVEPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DRIVEPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DT_444 {
            get {
                return ResourceManager.GetString("ALTERR_DT_444", resourceCulture);
            }
        }
        
        public static string ALTERR_DT_444_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT_444_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DT_444_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT_444_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DT_444_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT_444_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DT_444_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT_444_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DT_444_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT_444_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_450 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_450", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_450_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_450_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_450_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_450_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_450_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_450_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_450_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_450_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_450_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_450_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_451 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_451", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_451_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_451_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_451_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_451_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_451_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_451_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_451_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_451_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_451_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_451_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_452 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_452", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_452_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_452_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_452_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_452_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_452_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_452_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_452_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_452_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_452_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_452_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_832 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_832", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_832_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_832_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_832_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_832_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_832_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_832_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_832_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_832_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_832_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_832_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_833 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_833", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_833_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_833_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_833_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_833_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_833_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_833_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_833_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_833_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_833_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_833_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_834 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_834", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_834_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_834_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_834_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_834_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_834_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_834_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_834_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_834_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_834_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_834_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_835 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_835", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_835_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_835_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_835_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_835_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_835_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_835_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_835_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_835_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_835_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_835_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_836 {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_836", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_836_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_836_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_836_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_836_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_836_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_836_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_836_TS {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_836_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DTPROVIDER_836_URL {
            get {
                return ResourceManager.GetString("ALTERR_DTPROVIDER_836_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_010 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_012 {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_EXCHANGEPROVIDER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_EXCHANGEPROVIDER_012_SOL", resourceCulture);
            }
        }
    }
}
