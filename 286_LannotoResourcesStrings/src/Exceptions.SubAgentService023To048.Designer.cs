namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_SUBAGENTSERVICE_023 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_023", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_024 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_024", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_025 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_025", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_026 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_026", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_027 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_027", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_028 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_028", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_029 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_029", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_030 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_030", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_031 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_031", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_031_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_031_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_031_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_031_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_032 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_032", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_032_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_032_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_032_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_032_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_033 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_033", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_033_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_033_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_033_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_034 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_034", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_034_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_034_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_035 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_035", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_035_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_035_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_035_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_035_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_036 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_036", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_036_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_036_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_036_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_036_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_036_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_037 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_037", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_037_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_037_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_037_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_037_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_037_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_038 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_038", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_038_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_038_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_038_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_038_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_038_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_039 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_039", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_039_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_039_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_039_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_039_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_039_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_040 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_040", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_040_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_040_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_040_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_040_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_040_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_041 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_041", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_041_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_041_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_041_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_042 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_042", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_042_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_042_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_042_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_042_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_042_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_042_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_042_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_042_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_042_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_042_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_043 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_043", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_043_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_043_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_043_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_043_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_043_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_043_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_043_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_043_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_043_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_043_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_044 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_044", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_044_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_044_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_044_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_044_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_044_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_044_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_044_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_044_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_044_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_044_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_045 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_045", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_045_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_046 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_046", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_046_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_046_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_046_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_047 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_047", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_047_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_047_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_047_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_047_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_047_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_047_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_047_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_047_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_047_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_047_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_048 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_048", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_048_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_048_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_048_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_048_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_048_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_048_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_048_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_048_TS", resourceCulture);
            }
        }
    }
}
