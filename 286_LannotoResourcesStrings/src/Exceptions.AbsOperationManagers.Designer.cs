namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_018_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_018_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_018_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_018_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_019_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_020_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_021_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_022_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_023_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_024_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_025_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_026_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_027_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_028_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BACKUPOPERATIONFILEMANAGER_029_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_001 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_001", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_001_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_001_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_001_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_001_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_001_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_001_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_001_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_001_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_001_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_001_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_002 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_002", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_002_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_002_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_002_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_002_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_002_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_002_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_002_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_002_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_002_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_002_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_003 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_003", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_003_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_003_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_003_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_003_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_003_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_003_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_003_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_003_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_003_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_003_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_004 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_004", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_004_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_004_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_004_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_004_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_004_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_004_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_004_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_004_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_BASEOPERATIONMANAGER_004_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_BASEOPERATIONMANAGER_004_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_001_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_002_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_003_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_004_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_SHOW", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_SOL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_SOL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_TS {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_TS", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_URL {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_005_URL", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006 {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_ICON {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_ICON", Exceptions.resourceCulture);
            }
        }
        
        public static string ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_SHOW {
            get {
                return Exceptions.ResourceManager.GetString("ALTERR_ABS_RESTOREOPERATIONFILEMANAGER_006_SHOW", Exceptions.resourceCulture);
            }
        }
    }
}
