namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_025 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_025", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_025_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_025_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_026 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_026", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_026_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_026_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_026_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_026_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_027 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_027", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_030 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_030", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_031 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_031", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_031_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_031_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_031_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_031_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_032 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_032", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_032_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_032_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_032_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_032_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_033 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_033", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_033_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_033_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_033_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_033_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_034 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_034", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_034_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_034_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_034_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_034_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_035 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_035", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_035_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_035_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_035_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_035_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_036 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_036", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_036_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_036_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_036_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_036_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_036_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_037 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_037", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_037_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_037_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_037_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_037_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_037_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_038 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_038", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_038_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_038_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_038_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_038_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_038_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_039 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_039", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_039_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_039_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_039_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_039_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_039_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_040 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_040", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_040_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_040_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_040_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_040_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_040_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_041 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_041", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_041_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_041_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_041_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_046 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_046", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_046_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_046_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_046_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_056 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_056", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_056_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_056_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_056_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_056_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_056_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_056_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_056_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_056_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_056_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_056_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_060 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_060", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_060_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_060_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_060_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_060_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_060_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_060_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_060_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_060_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_060_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_060_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_061 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_061", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_061_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_061_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_061_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_061_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_061_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_061_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_061_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_061_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_061_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_061_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_062 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_062", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_062_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_062_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_062_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_062_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_062_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_062_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_062_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_062_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_062_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_062_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_063 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_063", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_063_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_063_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_063_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_063_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_063_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_063_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_063_TS {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_063_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_063_URL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_063_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_064 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_064", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_064_SOL {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_064_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_065 {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_065", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_065_ICON {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_065_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_OFFSITEBACKUPCONTROLLER_065_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_OFFSITEBACKUPCONTROLLER_065_SHOW", resourceCulture);
            }
        }
    }
}
