namespace Lannoto.Resources.Strings {
    using System;
    
    
    public partial class Exceptions {

        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_011_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_011_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_011_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_011_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_012 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_012", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_012_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_012_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_012_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_012_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_012_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_013 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_013", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_013_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_013_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_013_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_013_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_013_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_014 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_014", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_014_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_014_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_014_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_014_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_014_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_015 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_015", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_015_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_015_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_015_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_015_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_015_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_016 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_016", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_016_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_016_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_016_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_016_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_016_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_017 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_017", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_017_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_017_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_017_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_017_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_017_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_018 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_018", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_018_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_018_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_018_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_018_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_018_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_019 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_019", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_019_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_019_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_019_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_019_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_019_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_020 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_020", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_020_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_020_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_020_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_020_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_020_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_021 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_021", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_021_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_021_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_021_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_021_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_021_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_022 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_022", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_022_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_022_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_022_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_022_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_022_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_023 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_023", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_023_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_023_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_023_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_023_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_023_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_024 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_024", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_024_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_024_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_024_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_024_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_024_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_025 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_025", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_025_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_025_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_025_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_025_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_025_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_025_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_025_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_026 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_026", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_026_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_026_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_026_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_026_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_026_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_026_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_026_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_026_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_026_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_026_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_027 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_027", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_027_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_027_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_027_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_027_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_027_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_028 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_028", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_028_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_028_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_028_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_028_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_028_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_029 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_029", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_029_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_029_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_029_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_029_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_029_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_030 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_030", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_030_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_030_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_030_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_030_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_030_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_031 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_031", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_031_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_031_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_031_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_031_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_031_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_031_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_031_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_031_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_031_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_031_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_032 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_032", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_032_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_032_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_032_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_032_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_032_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_032_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_032_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_032_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_032_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_032_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_033 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_033", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_033_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_033_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_033_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_033_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_033_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_033_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_033_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_033_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_033_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_033_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_034 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_034", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_034_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_034_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_034_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_034_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_034_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_034_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_034_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_034_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_034_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_034_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_035 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_035", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_035_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_035_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_035_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_035_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_035_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_035_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_035_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_035_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_035_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_035_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_036 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_036", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_036_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_036_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_036_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_036_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_036_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_036_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_036_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_036_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_036_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_036_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_037 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_037", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_037_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_037_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_037_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_037_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_037_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_037_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_037_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_037_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_037_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_037_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_038 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_038", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_038_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_038_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_038_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_038_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_038_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_040 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_040", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_040_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_040_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_040_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_040_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_040_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_040_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.String.
        /// </summary>
        public static string ALTERR_ABSSERVICE_040_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_040_TS", resourceCulture);
            }
        }
    }
}
