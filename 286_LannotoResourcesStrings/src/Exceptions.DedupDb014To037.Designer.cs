namespace Lannoto.Resources.Strings
{
    public partial class Exceptions
    {

        public static string ALTERR_DEDUP_DB_014_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_014_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_014_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_014_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_014_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_014_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_014_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_014_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_014_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_014_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_015
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_015", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_015_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_015_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_015_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_015_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_015_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_015_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_015_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_015_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_015_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_015_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_016
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_016", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_016_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_016_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_016_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_016_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_016_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_016_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_016_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_016_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_016_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_016_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_017
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_017", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_017_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_017_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_017_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_017_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_017_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_017_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_017_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_017_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_017_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_017_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_018
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_018", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_018_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_018_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_018_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_018_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_018_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_018_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_018_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_018_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_018_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_018_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_019
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_019", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_019_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_019_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_019_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_019_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_019_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_019_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_019_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_019_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_019_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_019_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_020
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_020", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_020_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_020_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_020_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_020_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_020_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_020_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_020_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_020_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_020_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_020_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_021
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_021", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_021_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_021_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_021_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_021_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_021_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_021_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_021_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_021_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_021_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_021_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_022
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_022", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_022_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_022_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_022_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_022_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_022_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_022_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_022_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_022_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_022_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_022_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_023
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_023", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_023_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_023_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_023_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_023_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_023_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_023_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_023_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_023_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_023_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_023_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_024
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_024", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_024_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_024_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_024_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_024_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_024_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_024_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_024_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_024_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_024_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_024_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_025
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_025", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_025_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_025_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_025_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_025_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_025_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_025_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_025_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_025_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_025_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_025_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_026
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_026", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_026_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_026_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_026_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_026_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_026_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_026_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_026_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_026_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_026_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_026_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_027
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_027", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_027_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_027_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_027_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_027_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_027_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_027_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_027_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_027_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_027_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_027_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_028
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_028", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_028_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_028_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_028_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_028_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_028_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_028_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_028_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_028_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_028_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_028_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_029
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_029", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_029_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_029_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_029_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_029_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_029_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_029_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_029_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_029_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_029_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_029_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_030
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_030", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_030_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_030_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_030_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_030_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_030_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_030_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_030_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_030_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_030_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_030_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_031
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_031", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_031_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_031_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_031_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_031_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_031_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_031_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_031_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_031_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_031_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_031_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_032
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_032", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_032_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_032_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_032_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_032_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_032_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_032_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_032_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_032_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_032_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_032_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_033
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_033", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_033_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_033_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_033_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_033_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_033_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_033_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_033_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_033_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_033_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_033_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_034
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_034", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_034_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_034_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_034_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_034_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_034_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_034_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_034_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_034_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_034_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_034_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_035
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_035", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_035_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_035_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_035_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_035_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_035_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_035_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_035_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_035_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_036
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_036", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_036_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_036_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_036_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_036_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_036_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_036_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_036_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_036_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_037
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_037", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_037_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_037_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_037_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_037_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_037_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_037_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_DB_037_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_DB_037_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_001
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_001", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_001_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_001_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_001_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_001_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_001_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_002
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_002", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_002_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_002_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_002_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_002_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_KILLLIST_MANAGER_002_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_KILLLIST_MANAGER_002_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING001
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING001", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING001_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING001_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING001_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING001_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING001_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING001_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING001_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING002
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING002", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING002_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING002_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING002_SOL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING002_TS
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING002_TS", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_MAPPING002_URL
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_MAPPING002_URL", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_PARTIALMAPPING_001
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_PARTIALMAPPING_001", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_PARTIALMAPPING_001_ICON
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_PARTIALMAPPING_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DEDUP_PARTIALMAPPING_001_SHOW
        {
            get
            {
                return ResourceManager.GetString("ALTERR_DEDUP_PARTIALMAPPING_001_SHOW", resourceCulture);
            }
        }
    }
}
