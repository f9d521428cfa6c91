namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {

        public static string ALTERR_PROCESSLOGIC_229_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_229_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_229_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_229_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_229_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_229_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_229_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_229_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_230 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_230", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_230_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_230_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_230_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_230_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_230_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_230_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_230_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_230_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_230_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_230_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_231 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_231", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_231_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_231_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_231_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_231_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_231_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_231_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_231_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_231_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_231_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_231_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_232 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_232", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_232_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_232_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_232_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_232_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_232_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_232_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_232_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_232_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_232_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_232_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_233 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_233", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_233_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_233_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_233_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_233_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_233_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_233_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_233_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_233_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_233_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_233_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_234 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_234", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_234_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_234_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_234_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_234_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_234_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_234_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_234_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_234_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_234_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_234_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_235 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_235", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_235_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_235_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_235_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_235_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_235_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_235_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_235_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_235_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_235_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_235_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_236 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_236", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_236_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_236_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_236_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_236_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_236_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_236_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_236_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_236_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_236_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_236_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_237 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_237", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_237_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_237_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_237_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_237_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_237_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_237_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_237_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_237_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_237_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_237_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_238 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_238", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_238_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_238_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_238_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_238_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_238_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_238_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_238_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_238_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_238_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_238_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_239 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_239", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_239_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_239_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_239_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_239_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_239_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_239_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_239_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_239_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_239_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_239_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_240 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_240", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_240_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_240_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_240_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_240_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_240_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_240_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_240_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_240_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_240_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_240_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_241 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_241", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_241_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_241_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_241_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_241_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_241_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_241_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_241_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_241_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_241_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_241_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_244 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_244", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_244_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_244_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_244_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_244_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_244_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_244_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_244_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_244_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_244_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_244_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_245 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_245", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_245_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_245_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_245_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_245_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_245_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_245_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_245_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_245_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_245_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_245_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_246 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_246", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_246_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_246_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_246_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_246_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_246_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_246_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_246_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_246_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_246_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_246_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_533 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_533", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_533_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_533_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_533_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_533_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_533_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_533_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_533_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_533_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_533_URL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_533_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_534 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_534", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_534_ICON {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_534_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_534_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_534_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_534_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_534_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_534_TS {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_534_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_PROCESSLOGIC_534_URL1 {
            get {
                return ResourceManager.GetString("ALTERR_PROCESSLOGIC_534_URL1", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_001 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_001", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_002 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_002", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_003 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_003", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_004 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_004", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_005 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_005", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_006 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_006", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_007 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_007", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_008 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_008", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_009 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_009", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_010 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_010", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_011 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_011", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_012 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_012", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_013 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_013", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_014 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_014", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_015 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_015", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_016 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_016", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_017 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_017", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_018 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_018", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_019 {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_019", resourceCulture);
            }
        }
        
        public static string ALTERR_PROXMOX_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_PROXMOX_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_RCTCONTROLLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RCTCONTROLLER_004_ICON", resourceCulture);
            }
        }
    }
}
