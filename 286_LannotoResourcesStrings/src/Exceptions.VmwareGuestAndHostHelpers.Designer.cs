namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_VMWAREDATACENTERHELPER_007 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_008 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_009 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_010 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_011 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_012 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATACENTERHELPER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATACENTERHELPER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATASTOREHELPER_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATASTOREHELPER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATASTOREHELPER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATASTOREHELPER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATASTOREHELPER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATASTOREHELPER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATASTOREHELPER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATASTOREHELPER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATASTOREHELPER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATASTOREHELPER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDATASTOREHELPER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDATASTOREHELPER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDISKRESTORE_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDISKRESTORE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDISKRESTORE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDISKRESTORE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDISKRESTORE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDISKRESTORE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDISKRESTORE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDISKRESTORE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDISKRESTORE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDISKRESTORE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREDISKRESTORE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREDISKRESTORE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_006 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_007 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_014 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_103 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_103", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_114 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_114", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_114_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_114_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_114_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_114_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_114_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_114_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_114_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_114_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_114_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_114_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_500 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_500", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_500_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_500_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_500_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_500_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_500_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_500_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_500_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_500_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_500_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_500_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_501 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_501", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_501_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_501_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_501_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_501_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_501_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_501_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_501_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_501_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_501_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_501_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_600 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_600", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_600_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_600_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_600_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_600_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_600_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_600_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_600_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_600_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_600_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_600_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_601 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_601", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_601_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_601_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_601_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_601_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_601_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_601_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_601_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_601_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREGUESTHELPER_601_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREGUESTHELPER_601_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREHOSTHELPER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREHOSTHELPER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREQUERYOPERATION_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREQUERYOPERATION_002_TS", resourceCulture);
            }
        }
    }
}
