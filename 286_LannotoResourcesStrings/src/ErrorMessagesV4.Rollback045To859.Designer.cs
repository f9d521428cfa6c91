namespace Lannoto.Resources.Strings {
    public partial class ErrorMessagesV4 {
        
        public static string ALTERR_ROLLBACK_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_101 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_101", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_101_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_101_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_101_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_101_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_101_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_101_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_101_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_101_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_101_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_101_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_102 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_102", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_102_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_102_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_102_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_102_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_102_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_102_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_102_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_102_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_102_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_102_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_103 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_103", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_104 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_104", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_104_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_105 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_105", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_105_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_105_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_105_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_105_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_105_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_105_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_105_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_105_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_105_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_105_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_106 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_106", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_106_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_106_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_106_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_106_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_106_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_106_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_106_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_106_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_106_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_106_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_107 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_107", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_107_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_107_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_107_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_107_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_107_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_107_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_107_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_107_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_107_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_107_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_108 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_108", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_108_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_108_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_108_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_108_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_108_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_108_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_108_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_108_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_108_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_108_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_109 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_109", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_109_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_109_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_109_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_109_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_109_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_109_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_109_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_109_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_109_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_109_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_122 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_122", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_122_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_122_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_122_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_122_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_122_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_122_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_122_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_122_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_122_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_122_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_123 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_123", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_123_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_123_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_123_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_123_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_123_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_123_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_123_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_123_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_123_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_123_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_124 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_124", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_124_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_124_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_124_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_124_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_124_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_124_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_124_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_124_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_124_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_124_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_125 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_125_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_125_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_125_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_125_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_125_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_125_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_201 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_201", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_201_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_201_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_201_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_201_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_201_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_201_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_201_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_201_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_201_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_201_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_202 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_202", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_202_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_202_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_202_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_202_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_202_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_202_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_202_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_202_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_202_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_202_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_203 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_203", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_203_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_203_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_203_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_203_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_203_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_203_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_203_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_203_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_203_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_203_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_204 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_204", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_204_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_204_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_204_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_204_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_204_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_204_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_204_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_204_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_204_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_204_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_300 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_300_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_300_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_300_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_300_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_300_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_300_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_848 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_848", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_848_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_848_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_848_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_848_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_848_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_848_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_848_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_848_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_848_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_848_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_849 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_849", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_849_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_849_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_849_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_849_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_849_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_849_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_849_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_849_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_849_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_849_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_850 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_850", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_850_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_850_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_850_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_850_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_850_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_850_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_850_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_850_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_850_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_850_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_851 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_851", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_851_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_851_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_851_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_851_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_851_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_851_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_851_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_851_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_851_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_851_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_853 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_853", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_853_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_853_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_853_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_853_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_853_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_853_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_853_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_853_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_853_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_853_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_854 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_854", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_854_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_854_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_854_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_854_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_854_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_854_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_854_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_854_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_854_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_854_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_855 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_855", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_855_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_855_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_855_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_855_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_855_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_855_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_855_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_855_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_855_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_855_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_856 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_856", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_856_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_856_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_856_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_856_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_856_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_856_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_856_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_856_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_856_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_856_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_857 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_857", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_857_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_857_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_857_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_857_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_857_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_857_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_857_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_857_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_857_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_857_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_858 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_858", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_858_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_858_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_858_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_858_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_858_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_858_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_858_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_858_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_858_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_858_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_859 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_859", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_859_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_859_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_859_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_859_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_859_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_859_SOL", resourceCulture);
            }
        }
    }
}
