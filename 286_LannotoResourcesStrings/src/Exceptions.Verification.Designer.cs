namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_VERIFICATION_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_006 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_006", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_007 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_007", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_008 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_008", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_511 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_511", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_511_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_511_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_511_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_511_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_511_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_511_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_511_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_511_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_511_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_511_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_512 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_512", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_512_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_512_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_512_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_512_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_512_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_512_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_512_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_512_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_512_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_512_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_BACKCOMP_001 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_BACKCOMP_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_BACKCOMP_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_BACKCOMP_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_BACKCOMP_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_BACKCOMP_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_BACKCOMP_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_BACKCOMP_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_BACKCOMP_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_BACKCOMP_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_BACKCOMP_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_BACKCOMP_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_001 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_002 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATION_SANDBOX_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATION_SANDBOX_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_008", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_010 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_010", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_011 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_011", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_012 {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_012", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VERIFICATIONCONTROLLER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_VERIFICATIONCONTROLLER_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_001 {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_002 {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VHDPARENT_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VHDPARENT_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_001 {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_002 {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_003 {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_004 {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_005 {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_006 {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_006", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VIRTUALDISKSTREAM_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_VIRTUALDISKSTREAM_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VMREPLICATIONSOURCEMANAGER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VMREPLICATIONSOURCEMANAGER_005_ICON", resourceCulture);
            }
        }
    }
}
