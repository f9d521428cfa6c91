namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_VMWAREQUERYOPERATION_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWAREQUERYOPERATION_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_003", resourceCulture);
            }
        }

        public static string ALTERR_VMWAREQUERYOPERATION_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWAREQUERYOPERATION_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWAREQUERYOPERATION_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWAREQUERYOPERATION_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWAREQUERYOPERATION_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_001", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_002", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_003", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_004", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_005", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESOURCEPOOLHELPER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESOURCEPOOLHELPER_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_001", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_002", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_003", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_004", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_005", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_006", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_007", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_008", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_008_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_009", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_009_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_009_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_009_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_011", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_011_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_011_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_011_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTOREPROVIDER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTOREPROVIDER_011_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_001", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_002", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_003", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_004", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_005", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_006 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_006", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_007 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_007", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_008 {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_008", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_VMWARERESTORESTREAM_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWARERESTORESTREAM_008_URL", resourceCulture);
            }
        }
    }
}
