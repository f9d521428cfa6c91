namespace Lannoto.Resources.Strings {
    public partial class ErrorMessagesV4 {
        
        public static string ALTERR_HVWCF_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_104 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_104", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_104_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_108 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_108", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_108_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_108_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_108_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_108_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_108_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_108_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_108_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_108_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_108_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_108_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_111 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_111", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_111_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_111_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_111_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_111_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_111_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_111_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_111_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_111_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_111_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_111_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_112 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_112", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_112_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_112_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_112_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_112_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_112_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_112_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_112_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_112_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_112_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_112_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_113 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_113", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_113_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_113_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_113_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_113_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_113_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_113_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_113_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_113_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_113_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_113_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_122 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_122", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_122_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_122_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_122_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_122_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_122_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_122_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_122_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_122_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_122_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_122_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_131 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_131", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_131_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_131_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_131_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_131_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_131_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_131_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_131_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_131_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_131_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_131_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_132 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_132", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_132_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_132_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_132_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_132_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_132_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_132_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_132_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_132_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_132_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_132_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_140 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_140", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_140_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_140_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_140_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_140_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_140_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_140_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_140_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_140_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_140_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_140_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_150 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_150", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_150_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_150_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_150_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_150_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_150_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_150_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_150_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_150_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_150_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_150_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_174 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_174", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_174_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_174_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_174_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_174_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_174_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_174_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_174_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_174_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_174_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_174_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_178 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_178", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_178_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_178_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_178_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_178_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_178_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_178_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_178_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_178_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_178_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_178_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_179 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_179", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_179_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_179_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_179_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_179_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_179_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_179_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_179_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_179_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_179_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_179_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_180 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_180", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_180_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_180_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_180_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_180_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_180_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_180_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_180_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_180_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_180_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_180_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_181 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_181", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_181_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_181_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_181_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_181_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_181_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_181_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_181_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_181_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_181_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_181_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_182 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_182", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_182_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_182_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_182_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_182_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_182_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_182_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_182_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_182_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_182_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_182_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_191 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_191", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_191_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_191_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_191_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_191_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_191_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_191_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_191_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_191_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_191_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_191_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_211 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_211", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_211_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_211_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_211_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_211_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_211_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_211_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_211_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_211_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_211_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_211_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_311 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_311", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_311_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_311_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_311_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_311_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_311_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_311_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_311_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_311_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_311_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_311_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_321 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_321", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_321_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_321_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_321_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_321_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_321_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_321_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_321_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_321_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_321_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_321_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_411 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_411", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_411_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_411_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_411_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_411_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_411_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_411_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_411_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_411_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_411_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_411_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_415 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_415", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_415_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_415_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_415_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_415_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_415_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_415_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_415_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_415_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_415_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_415_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_416 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_416", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_416_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_416_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_416_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_416_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_416_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_416_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_416_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_416_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_416_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_416_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_417 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_417", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_417_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_417_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_417_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_417_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_417_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_417_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_417_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_417_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_417_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_417_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_418 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_418", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_418_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_418_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_418_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_418_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_418_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_418_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_418_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_418_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_418_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_418_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_420 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_420", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_420_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_420_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_420_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_420_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_420_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_420_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_420_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_420_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_420_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_420_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_524 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_524", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_524_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_524_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_524_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_524_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_524_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_524_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_524_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_524_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_524_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_524_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_534 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_534", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_534_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_534_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_534_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_534_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_534_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_534_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_534_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_534_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_534_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_534_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_535 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_535", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_535_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_535_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_535_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_535_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_535_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_535_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_535_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_535_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_535_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_535_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_536 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_536", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_536_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_536_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_536_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_536_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_536_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_536_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_536_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_536_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_536_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_536_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_612 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_612", resourceCulture);
            }
        }
    }
}
