namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_ONEPASS_V7_008 {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_008", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_009 {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_009", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ONEPASS_V7_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_ONEPASS_V7_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGING_555 {
            get {
                return ResourceManager.GetString("ALTERR_PAGING_555", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGING_555_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAGING_555_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGING_555_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAGING_555_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGING_555_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAGING_555_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGING_555_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAGING_555_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGING_555_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAGING_555_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001 {
            get {
                return ResourceManager.GetString("ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAGINGSTREAM_DATABASEPATHEMPTY_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_001 {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_002 {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_003 {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_004 {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_005 {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_006 {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PAYLOADWORKER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_PAYLOADWORKER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PIPE_523 {
            get {
                return ResourceManager.GetString("ALTERR_PIPE_523", resourceCulture);
            }
        }
        
        public static string ALTERR_PIPE_523_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PIPE_523_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PIPE_523_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PIPE_523_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PIPE_523_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PIPE_523_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PIPE_523_TS {
            get {
                return ResourceManager.GetString("ALTERR_PIPE_523_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PIPE_523_URL {
            get {
                return ResourceManager.GetString("ALTERR_PIPE_523_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PKCMANAGER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_PKCMANAGER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PRELOADEDCONFIGPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_PRELOADEDCONFIGPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_PRELOADEDCONFIGPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PRELOADEDCONFIGPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PRELOADEDCONFIGPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PRELOADEDCONFIGPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PRELOADEDCONFIGPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PRELOADEDCONFIGPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PRELOADEDCONFIGPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_PRELOADEDCONFIGPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PRELOADEDCONFIGPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_PRELOADEDCONFIGPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESS_001 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESS_001", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESS_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESS_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESS_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESS_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESS_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_221 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_221", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_221_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_221_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_221_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_221_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_221_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_221_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_221_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_221_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_221_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_221_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_222 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_222", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_222_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_222_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_222_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_222_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_222_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_222_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_222_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_222_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_222_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_222_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_223 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_223", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_223_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_223_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_223_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_223_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_223_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_223_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_223_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_223_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_223_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_223_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_224 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_224", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_224_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_224_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_224_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_224_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_224_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_224_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_224_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_224_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_224_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_224_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_225 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_225", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_225_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_225_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_225_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_225_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_225_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_225_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_225_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_225_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_225_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_225_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_226 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_226", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_226_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_226_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_226_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_226_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_226_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_226_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_226_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_226_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_226_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_226_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_227 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_227", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_227_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_227_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_227_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_227_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_227_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_227_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_227_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_227_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_227_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_227_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_228 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_228", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_228_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_228_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_228_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_228_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_228_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_228_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_228_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_228_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_228_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_228_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_229 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_229", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_229_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_229_ICON", resourceCulture);
            }
        }
    }
}
