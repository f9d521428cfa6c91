namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {
        
        public static string ALTERR_DEDUP_PARTIALMAPPING_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_PARTIALMAPPING_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_PARTIALMAPPING_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_PARTIALMAPPING_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_PARTIALMAPPING_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_PARTIALMAPPING_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_RESTORE_001 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_RESTORE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_RESTORE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_RESTORE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_RESTORE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_RESTORE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_RESTORE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_RESTORE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_RESTORE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_RESTORE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUP_RESTORE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUP_RESTORE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_001 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_002 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPOVERRIDE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPOVERRIDE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPPROVIDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPPROVIDER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_066_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_066_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_066_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_066_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_066_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_066_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_066_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_066_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_066_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_066_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_067 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_067", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_067_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_067_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_067_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_067_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_067_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_067_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_067_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_067_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_067_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_067_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_068 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_068", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_068_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_068_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_068_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_068_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_068_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_068_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_068_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_068_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_068_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_068_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_069 {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_069", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_069_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_069_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_069_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_069_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_069_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_069_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_069_TS {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_069_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DEDUPREBUILDCONTROLLER_069_URL {
            get {
                return ResourceManager.GetString("ALTERR_DEDUPREBUILDCONTROLLER_069_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_001 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_002 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_003 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_003", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_004 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_004", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_005 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_006 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_006", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_007 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_007", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_008 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_008", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_009 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_009", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_010 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_010", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_011 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_011", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_012 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_012", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_013 {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_013", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DISKMOUNTRESTORE_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DISKMOUNTRESTORE_013_SOL", resourceCulture);
            }
        }
    }
}
