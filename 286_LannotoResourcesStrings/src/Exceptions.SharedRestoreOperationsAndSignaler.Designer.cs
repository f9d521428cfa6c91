namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_002 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_002", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_003 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_003", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDDISKRESTOREOPERATIONS_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDDISKRESTOREOPERATIONS_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_001 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_001", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_002 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_002", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_003 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_003", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_004 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_004", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_005 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_005", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_006 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_006", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_007 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_007", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_008 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_008", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_008_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_009 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_009", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_009_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_009_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_009_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_010 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_010", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_010_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_010_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_010_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_010_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_011 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_011", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_011_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_011_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_011_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_011_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_012 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_012", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_012_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_012_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_012_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_012_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_012_URL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_999 {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_999", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_999_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_999_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_999_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_999_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_999_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_999_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_999_TS {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_999_TS", resourceCulture);
            }
        }

        public static string ALTERR_SHAREDRESTOREOPERATIONS_999_URL {
            get {
                return ResourceManager.GetString("ALTERR_SHAREDRESTOREOPERATIONS_999_URL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_001", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_002", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_003", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_004", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_005", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_SIGNALERPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SIGNALERPROVIDER_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_SIMULATOR_TESTERROR_001 {
            get {
                return ResourceManager.GetString("ALTERR_SIMULATOR_TESTERROR_001", resourceCulture);
            }
        }

        public static string ALTERR_SIMULATOR_TESTERROR_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SIMULATOR_TESTERROR_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SIMULATOR_TESTERROR_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SIMULATOR_TESTERROR_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SIMULATOR_TESTERROR_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SIMULATOR_TESTERROR_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SIMULATOR_TESTERROR_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SIMULATOR_TESTERROR_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SIMULATOR_TESTERROR_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SIMULATOR_TESTERROR_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTHANDLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTHANDLER_001", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTHANDLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTHANDLER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTHANDLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTHANDLER_002", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTHANDLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTHANDLER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_001", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_002", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_003", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SNAPSHOTJOBMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_SNAPSHOTJOBMANAGER_004", resourceCulture);
            }
        }
    }
}
