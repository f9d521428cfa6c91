#pragma warning disable 1591

namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_009 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_009", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_001", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_002 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_002", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTPROXY_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTPROXY_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_002 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_003 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_003", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_004 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_004", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_004_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_005 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_006 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_006", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_007 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_007", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_007_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_008 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_008", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_008_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_008_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_008_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_008_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_008_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_009 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_009", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_009_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_009_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_009_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_009_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_009_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_010 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_010", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_010_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_010_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_010_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_010_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_010_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_011 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_011", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_011_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_011_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_011_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_011_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_011_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_012 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_012", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_012_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_012_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_012_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_012_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_012_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_013 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_013", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_013_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_013_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_013_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_013_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_013_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_014 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_014", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_014_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_014_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_014_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_014_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_014_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_015 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_015", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_015_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_015_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_015_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_015_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_015_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_016 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_016", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_016_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_016_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_017 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_017", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_017_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_018 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_018", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_018_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_018_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_019 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_019", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_019_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_019_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_019_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_019_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_019_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_019_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_019_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_019_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_019_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_019_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_020 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_020", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_020_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_020_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_020_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_020_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_020_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_021 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_021", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_021_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_021_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_021_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_021_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_021_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_022 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_022", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_022_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_022_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_022_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_022_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_022_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_023 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_023", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_023_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_023_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_023_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_023_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_023_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_023_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_023_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_023_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_023_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_023_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_024 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_024", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_024_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_024_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_024_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_024_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_024_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_024_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_024_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_024_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_024_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_024_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_025 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_025", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_025_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_025_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_025_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_025_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_025_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_025_SOL", resourceCulture);
            }
        }
    }
}

#pragma warning restore 1591
