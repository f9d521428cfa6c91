namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEOFFSITESERVEROPERATIONCONTROLLER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_BASEREBUILDCONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_BASEREBUILDCONTROLLER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_005 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_010 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_011 {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERESTORECONTROLLER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERESTORECONTROLLER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_0011_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_0011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_010 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLERALTERR_001 {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLERALTERR_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLERALTERR_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLERALTERR_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLERALTERR_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLERALTERR_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLERALTERR_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLERALTERR_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLERALTERR_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLERALTERR_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASERETENTIONCONTROLLERALTERR_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASERETENTIONCONTROLLERALTERR_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BETA1_001 {
            get {
                return ResourceManager.GetString("ALTERR_BETA1_001", resourceCulture);
            }
        }
        
        public static string ALTERR_BETA1_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BETA1_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BETA1_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BETA1_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BETA1_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BETA1_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BETA1_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_BETA1_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BETA1_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_BETA1_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_001 {
            get {
                return ResourceManager.GetString("ALTERR_CFG_001", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CFG_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CFG_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_CFG_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_002 {
            get {
                return ResourceManager.GetString("ALTERR_CFG_002", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CFG_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CFG_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_CFG_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_003 {
            get {
                return ResourceManager.GetString("ALTERR_CFG_003", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CFG_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CFG_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_CFG_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_004 {
            get {
                return ResourceManager.GetString("ALTERR_CFG_004", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CFG_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CFG_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_CFG_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_005 {
            get {
                return ResourceManager.GetString("ALTERR_CFG_005", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CFG_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CFG_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_CFG_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_006 {
            get {
                return ResourceManager.GetString("ALTERR_CFG_006", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CFG_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CFG_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_CFG_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_CFG_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_007 {
            get {
                return ResourceManager.GetString("ALTERR_CFG_007", resourceCulture);
            }
        }
        
        public static string ALTERR_CFG_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CFG_007_ICON", resourceCulture);
            }
        }
    }
}
