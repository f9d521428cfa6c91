namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_023 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_023", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_024 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_024", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_025 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_025", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_026 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_026", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_027 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_027", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_028 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_028", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_029 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_029", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_030 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_030", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_031 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_031", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_031_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_031_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_031_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_031_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_032 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_032", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_032_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_032_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_032_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_032_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_033 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_033", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_033_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_033_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_033_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_034 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_034", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_034_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_034_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_103 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_103", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_104 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_104", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_104_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_105 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_105", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_105_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_105_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_105_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_105_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_105_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_105_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_105_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_105_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPPROVIDER_105_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPPROVIDER_105_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_001 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_002 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_006 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_006", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_007 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_007", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_008 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_008", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_009 {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_009", resourceCulture);
            }
        }
        
        public static string ALTERR_VMWAREBACKUPSTREAM_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMWAREBACKUPSTREAM_009_ICON", resourceCulture);
            }
        }
    }
}
