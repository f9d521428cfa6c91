namespace Lannoto.Resources.Strings {
    public partial class Exceptions {

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_018_URL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_019_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_020_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_TS", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_021_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_022_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_023_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_024_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_025_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_026_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_027_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_028_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_029_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_030_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_031_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_032_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_033_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_034_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_035_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_SOL", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_036_URL", resourceCulture);
            }
        }
        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037_ICON", resourceCulture);
            }
        }

        public static string ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTEHYPERVHOSTENVIRONMENTPROVIDER_037_SHOW", resourceCulture);
            }
        }
    }
}
