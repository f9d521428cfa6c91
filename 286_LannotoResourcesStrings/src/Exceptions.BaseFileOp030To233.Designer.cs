namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_BASE_FILEOP_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_0301 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_0301", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_031 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_031", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_031_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_031_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_031_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_031_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_032 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_032", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_032_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_032_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_032_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_032_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_033 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_033", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_033_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_033_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_033_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_034 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_034", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_034_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_034_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_035 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_035", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_035_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_035_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_035_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_035_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_036 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_036", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_036_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_036_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_036_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_036_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_036_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_037 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_037", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_037_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_037_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_037_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_037_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_037_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_038 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_038", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_038_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_038_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_038_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_038_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_038_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_039 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_039", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_039_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_039_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_039_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_039_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_039_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_040 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_040", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_040_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_040_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_040_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_040_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_040_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_041 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_041", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_041_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_041_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_041_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_042 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_042", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_042_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_042_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_042_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_042_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_042_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_042_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_042_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_042_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_042_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_042_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_043 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_043", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_043_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_043_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_043_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_043_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_043_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_043_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_043_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_043_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_043_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_043_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_044 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_044", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_044_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_044_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_044_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_044_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_044_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_044_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_044_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_044_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_044_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_044_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_045 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_045", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_045_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_046 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_046", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_046_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_046_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_046_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_047 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_047", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_047_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_047_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_047_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_047_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_047_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_047_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_047_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_047_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_047_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_047_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_048 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_048", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_048_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_048_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_048_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_048_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_048_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_048_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_048_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_048_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_048_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_048_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_049 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_049", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_049_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_049_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_049_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_049_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_049_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_049_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_049_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_049_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_049_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_049_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_050 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_050", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_050_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_050_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_050_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_050_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_050_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_050_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_050_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_050_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_050_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_050_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_051 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_051", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_051_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_051_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_051_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_051_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_051_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_051_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_051_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_051_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_051_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_051_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_052 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_052", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_052_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_052_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_052_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_052_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_052_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_052_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_052_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_052_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_052_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_052_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_053 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_053", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_053_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_053_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_053_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_053_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_053_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_053_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_053_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_053_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_053_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_053_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_054 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_054", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_054_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_054_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_054_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_054_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_054_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_054_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_054_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_054_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_054_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_054_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_106 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_106", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_106_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_106_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_106_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_106_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_106_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_106_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_106_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_106_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_106_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_106_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_112 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_112", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_112_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_112_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_112_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_112_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_112_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_112_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_112_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_112_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_112_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_112_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_233 {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_233", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_233_ICON {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_233_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_233_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_233_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_233_SOL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_233_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_233_TS {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_233_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_BASE_FILEOP_233_URL {
            get {
                return ResourceManager.GetString("ALTERR_BASE_FILEOP_233_URL", resourceCulture);
            }
        }
    }
}
