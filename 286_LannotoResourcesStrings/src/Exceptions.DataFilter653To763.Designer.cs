namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        public static string ALTERR_DATA_FILTER_653_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_653_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_653_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_653_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_653_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_653_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_653_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_653_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_654 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_654", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_654_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_654_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_654_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_654_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_654_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_654_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_654_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_654_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_654_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_654_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_655 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_655", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_655_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_655_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_655_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_655_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_655_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_655_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_655_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_655_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_655_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_655_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_656 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_656", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_656_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_656_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_656_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_656_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_656_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_656_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_656_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_656_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_656_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_656_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_717 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_717", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_717_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_717_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_717_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_717_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_717_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_717_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_717_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_717_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_717_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_717_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_718 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_718", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_718_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_718_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_718_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_718_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_718_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_718_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_718_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_718_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_718_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_718_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_719 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_719", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_719_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_719_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_719_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_719_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_719_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_719_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_719_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_719_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_719_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_719_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_720 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_720", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_720_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_720_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_720_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_720_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_720_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_720_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_720_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_720_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_720_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_720_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_721 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_721", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_721_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_721_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_721_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_721_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_721_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_721_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_721_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_721_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_721_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_721_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_722 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_722", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_722_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_722_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_722_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_722_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_722_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_722_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_722_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_722_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_722_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_722_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_743 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_743", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_743_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_743_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_743_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_743_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_743_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_743_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_743_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_743_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_743_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_743_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_750 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_750", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_750_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_750_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_750_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_750_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_750_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_750_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_750_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_750_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_750_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_750_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_751 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_751", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_751_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_751_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_751_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_751_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_751_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_751_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_751_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_751_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_751_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_751_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_752 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_752", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_752_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_752_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_752_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_752_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_752_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_752_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_752_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_752_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_752_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_752_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_753 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_753", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_753_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_753_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_753_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_753_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_753_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_753_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_753_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_753_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_753_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_753_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_754 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_754", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_754_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_754_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_754_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_754_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_754_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_754_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_754_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_754_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_754_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_754_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_755 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_755", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_755_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_755_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_755_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_755_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_755_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_755_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_755_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_755_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_755_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_755_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_756 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_756", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_756_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_756_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_756_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_756_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_756_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_756_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_756_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_756_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_756_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_756_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_757 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_757", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_757_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_757_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_757_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_757_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_757_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_757_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_757_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_757_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_757_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_757_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_758 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_758", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_758_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_758_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_758_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_758_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_758_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_758_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_758_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_758_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_758_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_758_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_759 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_759", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_759_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_759_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_759_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_759_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_759_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_759_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_759_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_759_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_759_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_759_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_760 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_760", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_760_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_760_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_760_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_760_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_760_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_760_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_760_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_760_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_760_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_760_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_761 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_761", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_761_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_761_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_761_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_761_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_761_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_761_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_761_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_761_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_761_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_761_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_762 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_762", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_762_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_762_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_762_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_762_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_762_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_762_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_762_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_762_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_762_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_762_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_763 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_763", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_763_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_763_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_763_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_763_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_763_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_763_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_763_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_763_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATA_FILTER_763_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_763_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_001 {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_005 {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_005_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_006 {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_006", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATAPIPE_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAPIPE_006_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATASTOREHELPER_001 {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_DATASTOREHELPER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_DATASTOREHELPER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_DATASTOREHELPER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_DATASTOREHELPER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_DATASTOREHELPER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_001_URL", resourceCulture);
            }
        }
    }
}
