#pragma warning disable 1591

namespace Lannoto.Resources.Strings {
    
    
    public partial class Exceptions {
        
        public static string ALTERR_SUBAGENTSERVICE_074_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_074_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_074_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_074_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_075 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_075", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_075_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_075_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_075_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_075_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_075_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_075_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_075_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_075_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_075_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_075_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_076 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_076", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_076_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_076_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_076_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_076_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_076_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_076_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_076_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_076_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_076_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_076_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_077 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_077", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_077_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_077_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_077_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_077_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_077_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_077_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_077_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_077_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_077_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_077_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_078 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_078", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_078_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_078_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_078_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_078_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_078_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_078_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_078_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_078_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_078_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_078_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_079 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_079", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_079_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_079_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_079_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_079_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_079_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_079_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_079_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_079_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_079_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_079_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_080 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_080", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_080_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_080_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_080_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_080_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_080_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_080_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_080_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_080_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_080_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_080_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_081 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_081", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_081_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_081_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_081_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_081_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_081_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_081_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_081_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_081_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_081_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_081_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_082 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_082", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_082_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_082_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_082_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_082_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_082_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_082_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_082_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_082_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_082_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_082_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_083 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_083", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_083_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_083_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_083_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_083_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_083_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_083_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_083_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_083_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_083_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_083_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_084 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_084", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_084_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_084_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_084_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_084_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_084_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_084_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_084_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_084_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_084_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_084_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_085 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_085", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_085_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_085_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_085_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_085_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_085_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_085_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_085_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_085_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_085_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_085_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_086 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_086", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_086_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_086_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_086_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_086_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_086_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_086_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_086_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_086_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_086_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_086_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_087 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_087", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_087_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_087_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_087_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_087_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_087_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_087_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_087_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_087_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_087_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_087_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_088 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_088", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_088_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_088_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_088_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_088_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_088_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_088_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_088_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_088_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_088_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_088_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_089 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_089", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_089_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_089_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_089_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_089_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_089_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_089_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_089_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_089_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_089_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_089_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_090 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_090", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_090_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_090_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_090_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_090_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_090_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_090_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_090_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_090_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_090_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_090_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_091 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_091", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_091_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_091_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_091_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_091_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_091_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_091_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_091_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_091_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_091_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_091_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_092 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_092", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_092_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_092_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_092_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_092_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_092_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_092_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_092_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_092_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_092_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_092_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_093 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_093", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_093_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_093_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_093_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_093_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_093_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_093_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_093_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_093_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_093_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_093_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_094 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_094", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_094_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_094_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_094_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_094_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_094_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_094_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_094_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_094_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_094_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_094_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_095 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_095", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_095_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_095_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_095_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_095_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_095_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_095_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_095_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_095_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_095_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_095_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_096 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_096", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_096_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_096_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_096_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_096_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_096_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_096_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_096_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_096_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_096_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_096_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_097 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_097", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_097_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_097_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_097_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_097_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_097_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_097_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_097_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_097_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_097_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_097_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_099 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_099", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_099_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_099_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_099_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_099_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_099_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_099_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_099_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_099_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_099_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_099_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_100 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_100", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_100_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_100_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_100_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_100_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_100_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_100_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_100_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_100_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_100_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_100_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_101 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_101", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_101_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_101_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_SUBAGENTSERVICE_101_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTSERVICE_101_SHOW", resourceCulture);
            }
        }
    }
}
