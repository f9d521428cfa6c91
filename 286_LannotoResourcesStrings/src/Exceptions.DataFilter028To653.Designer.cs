namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_DATA_FILTER_028_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_028_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_028_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_028_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_038 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_038", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_038_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_038_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_038_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_038_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_038_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_038_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_038_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_038_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_038_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_038_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_039 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_039", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_039_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_039_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_039_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_039_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_039_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_045 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_045", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_045_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_045_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_045_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_045_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_045_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_045_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_045_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_045_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_045_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_045_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_046 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_046", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_046_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_046_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_046_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_046_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_046_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_046_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_046_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_046_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_046_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_046_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_047 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_047", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_047_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_047_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_047_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_047_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_047_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_047_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_047_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_047_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_047_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_047_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_048 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_048", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_048_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_048_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_048_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_048_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_048_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_048_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_048_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_048_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_048_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_048_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_138 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_138", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_138_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_138_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_138_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_138_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_138_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_138_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_138_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_138_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_138_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_138_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_242 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_242", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_242_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_242_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_242_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_242_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_242_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_242_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_242_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_242_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_242_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_242_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_243 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_243", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_243_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_243_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_243_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_243_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_243_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_243_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_243_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_243_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_243_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_243_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_312 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_312", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_312_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_312_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_312_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_312_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_312_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_312_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_312_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_312_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_312_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_312_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_338 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_338", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_338_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_338_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_338_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_338_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_338_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_338_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_338_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_338_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_338_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_338_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_339 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_339", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_339_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_339_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_339_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_339_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_339_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_339_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_339_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_339_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_339_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_339_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_414 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_414", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_414_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_414_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_414_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_414_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_414_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_414_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_414_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_414_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_414_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_414_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_415 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_415", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_415_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_415_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_415_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_415_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_415_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_415_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_415_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_415_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_415_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_415_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_416 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_416", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_416_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_416_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_416_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_416_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_416_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_416_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_416_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_416_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_416_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_416_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_571 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_571", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_571_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_571_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_571_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_571_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_571_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_571_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_571_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_571_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_571_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_571_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_579 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_579", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_579_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_579_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_579_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_579_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_579_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_579_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_579_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_579_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_579_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_579_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_642 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_642", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_642_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_642_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_642_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_642_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_642_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_642_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_642_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_642_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_642_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_642_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_643 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_643", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_643_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_643_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_643_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_643_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_643_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_643_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_643_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_643_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_643_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_643_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_644 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_644", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_644_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_644_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_644_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_644_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_644_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_644_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_644_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_644_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_644_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_644_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_645 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_645", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_645_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_645_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_645_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_645_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_645_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_645_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_645_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_645_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_645_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_645_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_646 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_646", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_646_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_646_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_646_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_646_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_646_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_646_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_646_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_646_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_646_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_646_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_647 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_647", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_647_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_647_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_647_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_647_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_647_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_647_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_647_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_647_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_647_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_647_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_648 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_648", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_648_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_648_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_648_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_648_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_648_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_648_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_648_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_648_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_648_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_648_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_649 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_649", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_649_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_649_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_649_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_649_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_649_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_649_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_649_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_649_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_649_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_649_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_650 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_650", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_650_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_650_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_650_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_650_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_650_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_650_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_650_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_650_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_650_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_650_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_651 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_651", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_651_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_651_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_651_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_651_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_651_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_651_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_651_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_651_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_651_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_651_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_652 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_652", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_652_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_652_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_652_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_652_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_652_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_652_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_652_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_652_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_652_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_652_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_653 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_653", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_653_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_653_ICON", resourceCulture);
            }
        }
    }
}
