namespace Lannoto.Resources.Strings
{
    public partial class Exceptions {
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_010 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_012 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_013 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_014 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_015 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_016 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_017 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOTSESSIONPROVIDER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOTSESSIONPROVIDER_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ISCSIMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_ISCSIMANAGER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_ISCSIMANAGER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ISCSIMANAGER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ISCSIMANAGER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ISCSIMANAGER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ISCSIMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ISCSIMANAGER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ISCSIMANAGER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_ISCSIMANAGER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ISCSIMANAGER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_ISCSIMANAGER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOB_RUNNING_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOB_RUNNING_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOB_RUNNING_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_JOB_RUNNING_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_JOB_RUNNING_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_JOB_RUNNING_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBARCHIVEDSYNC_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBARCHIVEDSYNC_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_002 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_003 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_004 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_005 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_006 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_007 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_008 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_009 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_010 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_011 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_012 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_013 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_013", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_014 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_014", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_015 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_016 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_017 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_018 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_019 {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_019", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBBATCHER_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBBATCHER_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBCONCURRENCYPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBCONCURRENCYPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBCONCURRENCYPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBCONCURRENCYPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBCONCURRENCYPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_JOBCONCURRENCYPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBCONCURRENCYPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBCONCURRENCYPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBMANAGER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBMANAGER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_JOBMANAGER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBMANAGER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_JOBMANAGER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBMANAGER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_JOBMANAGER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBNOTALLOWED_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBNOTALLOWED_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBNOTALLOWED_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_JOBNOTALLOWED_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBNOTALLOWED_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_JOBNOTALLOWED_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBNOTALLOWED_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBNOTALLOWED_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBNOTALLOWED_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_JOBNOTALLOWED_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBNOTALLOWED_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_JOBNOTALLOWED_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBSCHEDULER_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBSCHEDULER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBSCHEDULER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBSCHEDULER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBSCHEDULER_002 {
            get {
                return ResourceManager.GetString("ALTERR_JOBSCHEDULER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBSCHEDULER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBSCHEDULER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBSCHEDULER_003 {
            get {
                return ResourceManager.GetString("ALTERR_JOBSCHEDULER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBSCHEDULER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBSCHEDULER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBWORKER_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBWORKER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBWORKER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBWORKER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_001 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_001", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLIST_DB_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLIST_DB_001_SOL", resourceCulture);
            }
        }
    }
}
