#pragma warning disable 1591

namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_CONFIGREPOS_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_025 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_025", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_026 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_026", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_027 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_027", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_028 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_028", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_029 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_029", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_030 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_030", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_031 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_031", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_031_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_031_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_031_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_031_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_032 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_032", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_032_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_032_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_032_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_032_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_033 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_033", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_033_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_033_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_033_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_034 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_034", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_034_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_034_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_035 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_035", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_035_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_035_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_035_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_035_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_036 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_036", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_036_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_036_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_036_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_036_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_036_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_037 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_037", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_037_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_037_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_037_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_037_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_037_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_038 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_038", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_038_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_038_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_038_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_038_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_038_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_039 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_039", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_039_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_039_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_039_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_039_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_039_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_040 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_040", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_040_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_040_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_040_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_040_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_040_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_041 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_041", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_041_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_041_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_041_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_042 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_042", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_042_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_042_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_042_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_042_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_042_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_042_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_042_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_042_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_042_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_042_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_043 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_043", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_043_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_043_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_043_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_043_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_043_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_043_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_043_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_043_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_043_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_043_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_044 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_044", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_044_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_044_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_044_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_044_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_044_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_044_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_044_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_044_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_044_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_044_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_045 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_045", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_045_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_046 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_046", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_046_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_046_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_046_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_047 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_047", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_047_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_047_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_047_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_047_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_047_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_047_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_047_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_047_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_047_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_047_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_048 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_048", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_048_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_048_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_048_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_048_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_048_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_048_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_048_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_048_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_048_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_048_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_049 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_049", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_049_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_049_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_049_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_049_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_049_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_049_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_049_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_049_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_049_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_049_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_050 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_050", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_050_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_050_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_050_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_050_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_050_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_050_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_050_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_050_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_050_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_050_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_051 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_051", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_051_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_051_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_051_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_051_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_051_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_051_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_051_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_051_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_051_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_051_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_052 {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_052", resourceCulture);
            }
        }
        
        public static string ALTERR_CONFIGREPOS_052_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_052_ICON", resourceCulture);
            }
        }
    }
}
#pragma warning restore 1591
