namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_AGENTSERVICE_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_026 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_026", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_027 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_027", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_028 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_028", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_029 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_029", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_030 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_030", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_031 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_031", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_031_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_031_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_031_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_031_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_032 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_032", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_032_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_032_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_032_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_032_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_033 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_033", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_033_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_033_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_033_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_034 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_034", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_034_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_034_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_035 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_035", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_035_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_035_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_035_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_035_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_036 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_036", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_036_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_036_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_036_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_036_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_036_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_037 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_037", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_037_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_037_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_037_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_037_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_037_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_038 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_038", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_038_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_038_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_038_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_038_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_038_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_039 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_039", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_039_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_039_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_039_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_039_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_039_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_040 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_040", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_040_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_040_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_040_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_040_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_040_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_041 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_041", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_041_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_041_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_041_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_042 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_042", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_042_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_042_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_042_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_042_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_042_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_042_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_042_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_042_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_042_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_042_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_043 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_043", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_043_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_043_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_043_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_043_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_043_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_043_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_043_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_043_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_043_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_043_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_044 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_044", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_044_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_044_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_044_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_044_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_044_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_044_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_044_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_044_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_044_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_044_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_045 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_045", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_045_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_046 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_046", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_046_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_046_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_046_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_047 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_047", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_047_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_047_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_047_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_047_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_047_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_047_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_047_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_047_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_047_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_047_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_048 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_048", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_048_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_048_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_048_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_048_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_048_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_048_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_048_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_048_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_048_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_048_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_049 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_049", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_049_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_049_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_049_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_049_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_049_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_049_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_049_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_049_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_049_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_049_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_050 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_050", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_050_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_050_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_050_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_050_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_050_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_050_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_050_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_050_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_050_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_050_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_051 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_051", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_051_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_051_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_051_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_051_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_051_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_051_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_051_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_051_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_051_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_051_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_052 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_052", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_052_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_052_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_052_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_052_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_052_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_052_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_052_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_052_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_052_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_052_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_053 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_053", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_053_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_053_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_053_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_053_SHOW", resourceCulture);
            }
        }
    }
}
