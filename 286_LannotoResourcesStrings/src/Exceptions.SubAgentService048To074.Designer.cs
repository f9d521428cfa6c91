namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_SUBAGENTSERVICE_048_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_048_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_049 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_049", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_049_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_049_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_049_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_049_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_049_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_049_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_049_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_049_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_049_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_049_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_050 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_050", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_050_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_050_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_050_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_050_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_050_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_050_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_050_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_050_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_050_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_050_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_051 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_051", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_051_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_051_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_051_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_051_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_051_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_051_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_051_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_051_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_051_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_051_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_052 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_052", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_052_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_052_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_052_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_052_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_052_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_052_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_052_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_052_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_052_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_052_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_053 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_053", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_053_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_053_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_053_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_053_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_053_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_053_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_053_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_053_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_053_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_053_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_054 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_054", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_054_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_054_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_054_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_054_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_054_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_054_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_054_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_054_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_054_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_054_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_055 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_055", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_055_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_055_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_055_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_055_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_055_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_055_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_055_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_055_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_055_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_055_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_056 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_056", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_056_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_056_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_056_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_056_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_056_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_056_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_056_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_056_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_056_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_056_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_057 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_057", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_057_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_057_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_057_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_057_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_057_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_057_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_057_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_057_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_057_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_057_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_058 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_058", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_058_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_058_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_058_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_058_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_058_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_058_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_058_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_058_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_058_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_058_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_059 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_059", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_059_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_059_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_059_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_059_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_059_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_059_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_059_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_059_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_059_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_059_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_060 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_060", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_060_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_060_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_060_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_060_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_060_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_060_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_060_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_060_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_060_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_060_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_061 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_061", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_061_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_061_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_061_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_061_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_061_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_061_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_061_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_061_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_061_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_061_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_062 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_062", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_062_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_062_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_062_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_062_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_062_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_062_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_062_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_062_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_062_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_062_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_063 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_063", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_063_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_063_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_063_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_063_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_063_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_063_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_063_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_063_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_063_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_063_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_064 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_064", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_064_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_064_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_064_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_064_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_064_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_064_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_064_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_064_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_064_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_064_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_065 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_065", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_065_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_065_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_065_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_065_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_065_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_065_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_065_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_065_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_065_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_065_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_066 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_066", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_066_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_066_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_066_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_066_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_066_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_066_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_066_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_066_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_066_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_066_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_067 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_067", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_067_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_067_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_067_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_067_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_067_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_067_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_067_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_067_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_067_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_067_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_068 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_068", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_068_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_068_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_068_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_068_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_068_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_068_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_068_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_068_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_068_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_068_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_069 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_069", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_069_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_069_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_069_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_069_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_069_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_069_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_069_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_069_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_069_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_069_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_070 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_070", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_070_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_070_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_070_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_070_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_070_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_070_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_070_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_070_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_070_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_070_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_071 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_071", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_071_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_071_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_071_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_071_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_071_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_071_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_071_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_071_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_071_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_071_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_072 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_072", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_072_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_072_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_072_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_072_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_072_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_072_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_072_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_072_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_072_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_072_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_073 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_073", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_073_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_073_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_073_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_073_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_073_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_073_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_073_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_073_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_073_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_073_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_074 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_074", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_074_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_074_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_074_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_074_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_074_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_074_SOL", resourceCulture);
            }
        }
    }
}
