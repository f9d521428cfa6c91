namespace Lannoto.Resources.Strings
{
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class ErrorMessagesV4 {
        
        public static string ALTERR_HVWCF_612_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_612_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_612_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_612_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_612_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_612_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_612_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_612_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_612_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_612_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_739 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_739", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_739_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_739_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_739_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_739_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_739_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_739_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_739_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_739_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_739_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_739_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_740 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_740", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_740_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_740_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_740_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_740_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_740_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_740_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_740_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_740_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_740_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_740_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_990 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_990", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_990_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_990_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_990_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_990_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_990_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_990_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_990_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_990_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_990_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_990_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_991 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_991", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_991_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_991_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_991_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_991_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_991_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_991_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_991_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_991_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_991_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_991_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_992 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_992", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_992_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_992_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_992_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_992_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_992_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_992_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_992_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_992_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_992_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_992_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_993 {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_993", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_993_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_993_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_993_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_993_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_993_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_993_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_993_TS {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_993_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HVWCF_993_URL {
            get {
                return ResourceManager.GetString("ALTERR_HVWCF_993_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_001 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_002 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_004 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_005 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_005", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_006 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_006", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_007 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_007", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_009 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_009", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_010 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_010", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_011 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_011", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_012 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_012", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_114 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_114", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_114_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_114_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_114_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_114_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_114_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_114_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_114_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_114_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_114_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_114_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_212 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_212", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_212_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_212_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_212_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_212_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_212_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_212_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_212_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_212_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERV_212_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERV_212_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_001 {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_001", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_002 {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_002", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_JOBHANDLING_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_JOBHANDLING_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_002 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_002", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_003 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_003", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_004 {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_004", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_RESTORELOGIC_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_RESTORELOGIC_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_001 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_001", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_002 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_002", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_003 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_003", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_010 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_010", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_016 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_016", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_045 {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_045", resourceCulture);
            }
        }
        
        public static string ALTERR_ROLLBACK_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ROLLBACK_045_ICON", resourceCulture);
            }
        }
    }
}
