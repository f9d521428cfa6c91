namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_DEDUP_061_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_061_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_061_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_061_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_061_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_061_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_062 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_062", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_062_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_062_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_062_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_062_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_062_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_062_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_062_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_062_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_062_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_062_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_063 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_063", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_063_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_063_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_063_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_063_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_063_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_063_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_063_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_063_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_063_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_063_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_064 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_064", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_064_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_064_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_064_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_064_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_064_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_064_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_064_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_064_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_064_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_064_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_065 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_065", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_065_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_065_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_065_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_065_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_065_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_065_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_065_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_065_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_065_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_065_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_066 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_066", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_066_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_066_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_066_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_066_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_066_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_066_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_066_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_066_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_066_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_066_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_067 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_067", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_067_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_067_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_067_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_067_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_067_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_067_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_067_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_067_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_067_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_067_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_068 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_068", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_068_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_068_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_068_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_068_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_068_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_068_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_068_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_068_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_069 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_069", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_069_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_069_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_069_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_069_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_069_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_069_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_069_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_069_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_070 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_070", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_070_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_070_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_070_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_070_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_070_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_070_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_070_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_070_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_071 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_071", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_071_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_071_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_071_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_071_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_071_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_071_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_071_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_071_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_072 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_072", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_072_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_072_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_072_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_072_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_072_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_072_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_072_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_072_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_073 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_073", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_073_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_073_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_073_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_073_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_073_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_073_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_073_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_073_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_074 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_074", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_074_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_074_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_074_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_074_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_074_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_074_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_074_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_074_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_075 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_075", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_075_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_075_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_075_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_075_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_075_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_075_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_075_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_075_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_076 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_076", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_076_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_076_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_076_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_076_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_076_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_076_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_076_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_076_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_077 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_077", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_077_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_077_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_078 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_078", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_078_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_078_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_079 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_079", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_079_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_079_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_080 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_080", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_080_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_080_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_080_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_080_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_080_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_080_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_080_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_080_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_081 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_081", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_081_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_081_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_081_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_081_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_081_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_081_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_081_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_081_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_081_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_081_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_001 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_001", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_002 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_002", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_003 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_003", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_004 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_004", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_005 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_005", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_005_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_006 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_006", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_007 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_007", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_008 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_008", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_008_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_009 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_009", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_009_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_009_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_009_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_010 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_010", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_010_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_010_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_010_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_010_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_011 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_011", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_011_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_011_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_011_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_011_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_012 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_012", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_012_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_012_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_012_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_012_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_012_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_013 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_013", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_013_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_013_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_013_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_013_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_013_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_014 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_014", resourceCulture);
            }
        }
    }
}
