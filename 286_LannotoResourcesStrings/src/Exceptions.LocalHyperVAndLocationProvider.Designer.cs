namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_KILLLISTSERVICECLIENT_027_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_027_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_027_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_027_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_027_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_027_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_027_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_027_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_027_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_027_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_028 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_028", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_028_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_028_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_028_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_029 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_029", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_029_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_029_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_029_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_029_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_029_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_029_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_029_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_029_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_029_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_029_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_030 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_030", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_030_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_030_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_030_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_030_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_030_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_030_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_030_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_030_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT_030_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT_030_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT002 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT002", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT002_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICECLIENT002_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICECLIENT002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICEFACTORY_001 {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICEFACTORY_001", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICEFACTORY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICEFACTORY_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICEFACTORY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICEFACTORY_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICEFACTORY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICEFACTORY_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICEFACTORY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICEFACTORY_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_KILLLISTSERVICEFACTORY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_KILLLISTSERVICEFACTORY_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_LICENSINGPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LICENSINGPROVIDER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_001 {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_001", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_002 {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_002", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_003 {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_003", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_004 {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_004", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_005 {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_005", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_006 {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_006", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_LOCALHYPERVHOSTENVIRONMENT_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_007 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_008 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_008_SOL1 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_008_SOL1", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_010 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_011 {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_LOCATIONPROVIDER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_LOCATIONPROVIDER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_MIGRATECONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_MIGRATECONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_MIGRATECONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_MIGRATECONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_MIGRATECONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_MIGRATECONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_MIGRATECONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_MIGRATECONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_MIGRATECONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_MIGRATECONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_MIGRATECONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_MIGRATECONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPAPICLIENTPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_MSPAPICLIENTPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_MSPDATABASEBUILDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_MSPDATABASEBUILDER_002_SOL", resourceCulture);
            }
        }
    }
}
