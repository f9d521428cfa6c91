namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_001 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_001", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_002 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_002", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_003 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_003", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_004 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_004", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_005 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_005", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_006 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_006", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_007 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_007", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_010 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_010", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_011 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_011", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORABLEBACKUPDATALOCATOR_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORABLEBACKUPDATALOCATOR_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_001 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_001", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_002 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_002", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_003 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_003", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_004 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_004", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_005 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_005", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORECORRUPTION_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORECORRUPTION_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREDISKHELPER_001 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREDISKHELPER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREDISKHELPER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREDISKHELPER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREDISKHELPER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREDISKHELPER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREDISKHELPER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREDISKHELPER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREDISKHELPER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREDISKHELPER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREDISKHELPER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREDISKHELPER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_403 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_403", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_403_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_403_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_403_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_403_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_403_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_403_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_403_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_403_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_403_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_403_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_404 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_404", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_404_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_404_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_404_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_404_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_404_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_404_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_404_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_404_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_404_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_404_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_405 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_405", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_405_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_405_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_405_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_405_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_405_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_405_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_405_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_405_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_405_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_405_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_406 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_406", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_406_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_406_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_406_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_406_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_406_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_406_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_406_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_406_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_406_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_406_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_407 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_407", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_407_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_407_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_407_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_407_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_407_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_407_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_407_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_407_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_407_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_407_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_408 {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_408", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTOREPROVIDER_408_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTOREPROVIDER_408_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_011 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCLEANUPCONTROLLER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCLEANUPCONTROLLER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RETENTIONCONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RETENTIONCONTROLLER_003_SHOW", resourceCulture);
            }
        }
    }
}
