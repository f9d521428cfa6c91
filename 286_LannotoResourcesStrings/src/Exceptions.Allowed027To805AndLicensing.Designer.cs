namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_ALLOWED_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_028 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_028", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_029 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_029", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_101 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_101", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_101_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_101_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_101_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_101_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_101_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_101_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_101_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_101_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_101_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_101_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_102 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_102", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_102_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_102_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_102_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_102_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_102_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_102_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_102_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_102_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_102_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_102_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_103 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_103", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_104 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_104", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_104_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_105 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_105", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_105_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_105_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_105_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_105_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_105_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_105_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_105_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_105_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_105_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_105_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_106 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_106", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_106_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_106_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_106_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_106_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_106_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_106_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_106_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_106_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_106_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_106_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_107 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_107", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_107_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_107_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_107_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_107_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_107_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_107_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_107_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_107_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_107_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_107_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_108 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_108", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_108_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_108_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_108_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_108_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_108_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_108_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_108_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_108_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_108_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_108_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_110 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_110", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_110_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_110_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_110_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_110_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_110_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_110_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_110_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_110_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_110_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_110_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_205 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_205", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_205_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_205_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_205_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_205_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_205_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_205_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_205_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_205_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_205_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_205_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_206 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_206", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_206_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_206_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_206_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_206_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_206_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_206_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_206_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_206_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_206_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_206_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_208 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_208", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_208_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_208_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_208_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_208_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_208_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_208_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_208_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_208_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_208_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_208_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_212 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_212", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_212_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_212_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_212_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_212_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_212_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_212_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_212_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_212_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_212_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_212_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_310 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_310", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_310_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_310_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_310_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_310_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_310_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_310_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_310_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_310_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_310_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_310_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_604 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_604", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_604_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_604_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_604_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_604_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_604_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_604_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_604_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_604_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_604_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_604_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_605 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_605", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_605_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_605_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_605_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_605_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_605_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_605_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_605_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_605_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_605_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_605_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_704 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_704", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_704_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_704_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_704_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_704_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_704_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_704_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_704_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_704_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_704_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_704_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_804 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_804", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_804_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_804_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_804_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_804_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_804_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_804_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_804_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_804_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_804_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_804_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_805 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_805", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_805_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_805_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_805_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_805_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_805_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_805_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_805_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_805_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_805_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_805_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_800 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_800", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_800_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_800_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_800_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_800_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_800_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_800_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_800_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_800_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_800_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_800_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_801 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_801", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_801_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_801_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_801_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_801_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_801_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_801_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_801_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_801_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_801_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_801_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_802 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_802", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_802_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_802_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_802_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_802_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_802_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_802_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_802_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_802_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_802_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_802_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_803 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_803", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_803_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_803_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_803_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_803_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_803_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_803_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_803_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_803_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_803_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_803_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_804 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_804", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_804_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_804_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_804_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_804_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_804_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_804_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_804_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_804_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_804_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_804_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_805 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_805", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_805_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_805_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_805_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_805_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_805_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_805_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_805_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_805_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_805_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_805_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_806 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_806", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_806_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_806_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_806_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_806_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_806_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_806_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_806_TS {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_806_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_806_URL {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_806_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ALLOWED_LICENSING_807 {
            get {
                return ResourceManager.GetString("ALTERR_ALLOWED_LICENSING_807", resourceCulture);
            }
        }
    }
}
