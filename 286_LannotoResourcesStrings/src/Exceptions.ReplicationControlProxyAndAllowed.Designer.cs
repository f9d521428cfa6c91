#pragma warning disable 1591

namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016 {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_REMOTESECONDARYBACKUPCONTROLLER_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_002", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_003", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_004", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_005 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_005", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_006 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_006", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_007 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_007", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_008 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_008", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_009 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_009", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_010 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_010", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_CONTROL_PROXY_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_CONTROL_PROXY_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_002", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_003", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_004", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATION_DB_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATION_DB_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_001 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_001", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_002 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_002", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_003 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_003", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_004 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_004", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_005 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_005", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_006 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_006", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_007 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_007", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_008 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_008", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_REPLICATIONALLOWED_009 {
            get {
                return ResourceManager.GetString("ALTERR_REPLICATIONALLOWED_009", resourceCulture);
            }
        }
    }
}
#pragma warning restore 1591
