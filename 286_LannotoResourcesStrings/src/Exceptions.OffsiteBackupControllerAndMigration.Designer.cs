namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_111_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_111_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_111_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_111_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_111_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_111_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_231 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_231", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_231_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_231_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_231_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_231_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_231_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_231_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_231_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_231_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_231_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_231_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_232 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_232", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_232_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_232_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_232_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_232_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_232_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_232_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_232_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_232_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_232_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_232_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_233 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_233", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_233_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_233_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_233_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_233_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_233_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_233_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_233_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_233_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_233_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_233_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_234 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_234", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_234_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_234_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_234_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_234_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_234_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_234_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_234_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_234_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_234_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_234_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_235 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_235", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_235_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_235_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_235_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_235_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_235_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_235_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_235_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_235_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_235_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_235_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_236 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_236", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_236_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_236_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_236_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_236_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_236_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_236_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_236_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_236_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_236_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_236_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_237 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_237", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_237_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_237_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_237_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_237_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_237_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_237_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_237_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_237_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_237_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_237_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_238 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_238", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_238_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_238_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_238_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_238_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_238_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_238_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_238_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_238_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_239 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_239", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_239_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_239_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_239_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_239_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_239_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_239_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_239_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_239_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_240 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_240", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_240_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_240_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_240_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_240_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_240_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_240_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_240_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_240_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_240_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_240_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_241 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_241", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_241_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_241_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_241_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_241_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_241_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_241_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_241_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_241_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_241_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_241_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_242 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_242", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_242_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_242_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_100 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_100", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_100_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_100_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_100_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_100_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_100_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_100_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_100_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_100_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_100_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_100_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_101 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_101", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_101_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_101_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_101_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_101_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_101_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_101_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_101_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_101_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_101_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_101_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_102 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_102", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_102_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_102_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_102_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_102_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_102_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_102_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_102_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_102_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_102_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_102_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_103 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_103", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_104 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_104", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_104_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_105 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_105", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_105_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_105_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_105_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_105_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_105_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_105_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_105_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_105_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_105_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_105_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_106 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_106", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_106_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_106_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_106_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_106_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_106_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_106_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_106_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_106_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_106_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_106_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_107 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_107", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_107_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_107_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_107_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_107_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_107_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_107_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_107_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_107_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_107_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_107_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_108 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_108", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_108_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_108_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_108_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_108_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_108_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_108_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_108_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_108_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_108_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_108_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_109 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_109", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_109_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_109_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_109_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_109_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_109_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_109_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_109_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_109_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_109_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_109_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_110 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_110", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_110_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_110_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_110_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_110_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_110_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_110_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_110_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_110_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_110_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_110_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_111 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_111", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_111_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_111_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_111_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_111_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_111_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_111_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_111_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_111_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_111_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_111_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_200 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_200", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_200_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_200_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_200_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_200_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEMIGRATION_200_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEMIGRATION_200_SOL", resourceCulture);
            }
        }
    }
}
