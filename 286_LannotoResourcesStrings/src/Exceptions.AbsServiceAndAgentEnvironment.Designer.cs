namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_ABSSERVICE_040_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_040_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_041 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_041", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_041_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_041_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_041_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_041_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_041_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_041_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_041_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_041_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_041_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_041_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_042 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_042", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_042_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_042_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_042_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_042_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_042_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_042_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_042_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_042_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_042_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_042_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_043 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_043", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_043_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_043_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_043_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_043_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_043_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_043_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_043_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_043_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_043_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_043_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_045 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_045", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_045_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_046 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_046", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_046_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_046_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_046_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_047 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_047", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_047_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_047_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_047_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_047_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_047_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_047_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_047_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_047_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_047_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_047_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_048 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_048", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_048_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_048_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_048_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_048_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_048_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_048_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_048_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_048_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_048_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_048_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_049 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_049", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_049_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_049_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_049_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_049_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_049_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_049_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_049_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_049_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_049_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_049_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_050 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_050", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_050_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_050_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_050_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_050_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_050_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_050_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_050_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_050_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_050_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_050_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_051 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_051", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_051_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_051_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_051_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_051_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_051_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_051_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_051_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_051_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_051_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_051_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_052 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_052", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_052_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_052_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_052_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_052_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_052_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_052_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_052_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_052_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_052_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_052_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_053 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_053", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_053_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_053_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_053_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_053_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_053_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_053_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_053_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_053_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_053_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_053_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_127 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_127", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_127_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_127_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_127_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_127_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_127_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_127_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_127_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_127_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_127_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_127_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_129 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_129", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_129_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_129_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_129_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_129_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_129_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_129_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_129_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_129_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_129_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_129_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_130 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_130", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_130_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_130_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_130_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_130_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_130_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_130_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_130_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_130_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_130_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_130_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_201 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_201", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_201_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_201_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_201_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_201_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_201_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_201_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_201_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_201_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_201_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_201_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_202 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_202", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_202_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_202_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_202_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_202_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_202_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_202_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_202_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_202_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_202_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_202_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_203 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_203", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_203_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_203_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_203_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_203_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_203_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_203_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_203_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_203_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_203_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_203_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_204 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_204", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_204_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_204_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_204_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_204_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_204_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_204_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_204_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_204_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_204_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_204_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_205 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_205", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_205_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_205_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_205_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_205_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_205_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_205_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_205_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_205_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_205_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_205_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_206 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_206", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_206_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_206_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_206_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_206_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_206_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_206_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_206_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_206_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_206_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_206_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_230 {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_230", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_230_ICON {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_230_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_230_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_230_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_230_SOL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_230_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_230_TS {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_230_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_ABSSERVICE_230_URL {
            get {
                return ResourceManager.GetString("ALTERR_ABSSERVICE_230_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_006 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTENVIRONMENTPROVIDER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTENVIRONMENTPROVIDER_006_URL", resourceCulture);
            }
        }
    }
}
