namespace Lannoto.Resources.Strings {
    public partial class ErrorMessagesV4 {
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_825.
        /// </summary>
        public static string ALTERR_DT5_825_URL {
            // There is no backing field, so every read repeats the lookup. A change to
            // resourceCulture takes effect on the next read, and a caller that reads the same
            // entry in a loop pays for the lookup each time.
            get {
                // The key is a string literal, not derived from the property name. Renaming the
                // property leaves the lookup unchanged, and editing the key without renaming the
                // resource entry makes the getter return null. Matching is case-sensitive unless
                // IgnoreCase is set on the ResourceManager.
                return ResourceManager.GetString("ALTERR_DT5_825_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_826 error.
        /// </summary>
        public static string ALTERR_DT5_826 {
            // Each error code is spread over up to six independent keys: the bare code, _ICON,
            // _SHOW, _SOL, _TS and _URL. Any one of them can be absent in a given culture while
            // the others resolve, so a caller can get a mix of localized and neutral values for
            // the same code.
            get {
                // When resourceCulture is null, GetString uses the calling thread's
                // CurrentUICulture. A culture without this key falls back through its parent
                // cultures to the neutral resources. If no culture in that chain has the key, the
                // result is null, so callers that display this text need a null check.
                return ResourceManager.GetString("ALTERR_DT5_826", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_826 error.
        /// </summary>
        public static string ALTERR_DT5_826_ICON {
            get {
                // The icon hint goes through the same culture-aware lookup as the prose entries.
                // Each localized resource file can therefore give it its own value, and callers
                // that compare this string against fixed values depend on every culture keeping
                // the same spelling.
                return ResourceManager.GetString("ALTERR_DT5_826_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_826 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_826_SHOW {
            get {
                // The display hint is returned as plain text and carries no type, so its meaning
                // is fixed only by whatever code reads it. The same per-culture caveat as for the
                // icon applies.
                return ResourceManager.GetString("ALTERR_DT5_826_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_826 error.
        /// </summary>
        public static string ALTERR_DT5_826_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_826_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_826 error.
        /// </summary>
        public static string ALTERR_DT5_826_TS {
            get {
                // The troubleshooter title is looked up separately from the observed-effect text.
                // A translation can update one without the other, so the title may be in a
                // different language from the effect text shown beside it.
                return ResourceManager.GetString("ALTERR_DT5_826_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_826.
        /// </summary>
        public static string ALTERR_DT5_826_URL {
            get {
                // The URL is also resolved per culture. A localized file can point each language
                // at its own article, and a culture without the entry falls back to the neutral
                // URL rather than returning null.
                return ResourceManager.GetString("ALTERR_DT5_826_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_827 error.
        /// </summary>
        public static string ALTERR_DT5_827 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_827", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_827 error.
        /// </summary>
        public static string ALTERR_DT5_827_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_827_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_827 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_827_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_827_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_827 error.
        /// </summary>
        public static string ALTERR_DT5_827_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_827_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_827 error.
        /// </summary>
        public static string ALTERR_DT5_827_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_827_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_827.
        /// </summary>
        public static string ALTERR_DT5_827_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_827_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_828 error.
        /// </summary>
        public static string ALTERR_DT5_828 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_828", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_828 error.
        /// </summary>
        public static string ALTERR_DT5_828_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_828_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_828 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_828_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_828_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_828 error.
        /// </summary>
        public static string ALTERR_DT5_828_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_828_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_828 error.
        /// </summary>
        public static string ALTERR_DT5_828_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_828_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_828.
        /// </summary>
        public static string ALTERR_DT5_828_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_828_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_829 error.
        /// </summary>
        public static string ALTERR_DT5_829 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_829", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_829 error.
        /// </summary>
        public static string ALTERR_DT5_829_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_829_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_829 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_829_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_829_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_829 error.
        /// </summary>
        public static string ALTERR_DT5_829_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_829_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_829 error.
        /// </summary>
        public static string ALTERR_DT5_829_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_829_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_829.
        /// </summary>
        public static string ALTERR_DT5_829_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_829_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_830 error.
        /// </summary>
        public static string ALTERR_DT5_830 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_830", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_830 error.
        /// </summary>
        public static string ALTERR_DT5_830_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_830_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_830 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_830_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_830_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_830 error.
        /// </summary>
        public static string ALTERR_DT5_830_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_830_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_830 error.
        /// </summary>
        public static string ALTERR_DT5_830_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_830_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_830.
        /// </summary>
        public static string ALTERR_DT5_830_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_830_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_831 error.
        /// </summary>
        public static string ALTERR_DT5_831 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_831", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_831 error.
        /// </summary>
        public static string ALTERR_DT5_831_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_831_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_831 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_831_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_831_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_831 error.
        /// </summary>
        public static string ALTERR_DT5_831_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_831_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_831 error.
        /// </summary>
        public static string ALTERR_DT5_831_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_831_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_831.
        /// </summary>
        public static string ALTERR_DT5_831_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_831_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_832 error.
        /// </summary>
        public static string ALTERR_DT5_832 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_832", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_832 error.
        /// </summary>
        public static string ALTERR_DT5_832_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_832_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_832 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_832_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_832_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_832 error.
        /// </summary>
        public static string ALTERR_DT5_832_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_832_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_832 error.
        /// </summary>
        public static string ALTERR_DT5_832_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_832_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_832.
        /// </summary>
        public static string ALTERR_DT5_832_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_832_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_833 error.
        /// </summary>
        public static string ALTERR_DT5_833 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_833", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_833 error.
        /// </summary>
        public static string ALTERR_DT5_833_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_833_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_833 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_833_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_833_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_833 error.
        /// </summary>
        public static string ALTERR_DT5_833_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_833_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_833 error.
        /// </summary>
        public static string ALTERR_DT5_833_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_833_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_833.
        /// </summary>
        public static string ALTERR_DT5_833_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_833_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_834 error.
        /// </summary>
        public static string ALTERR_DT5_834 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_834", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_834 error.
        /// </summary>
        public static string ALTERR_DT5_834_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_834_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_834 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_834_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_834_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_834 error.
        /// </summary>
        public static string ALTERR_DT5_834_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_834_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_834 error.
        /// </summary>
        public static string ALTERR_DT5_834_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_834_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_834.
        /// </summary>
        public static string ALTERR_DT5_834_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_834_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_835 error.
        /// </summary>
        public static string ALTERR_DT5_835 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_835", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_835 error.
        /// </summary>
        public static string ALTERR_DT5_835_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_835_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_835 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_835_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_835_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_835 error.
        /// </summary>
        public static string ALTERR_DT5_835_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_835_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_835 error.
        /// </summary>
        public static string ALTERR_DT5_835_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_835_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_835.
        /// </summary>
        public static string ALTERR_DT5_835_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_835_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_836 error.
        /// </summary>
        public static string ALTERR_DT5_836 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_836", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_836 error.
        /// </summary>
        public static string ALTERR_DT5_836_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_836_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_836 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_836_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_836_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_836 error.
        /// </summary>
        public static string ALTERR_DT5_836_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_836_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_836 error.
        /// </summary>
        public static string ALTERR_DT5_836_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_836_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_836.
        /// </summary>
        public static string ALTERR_DT5_836_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_836_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_837 error.
        /// </summary>
        public static string ALTERR_DT5_837 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_837", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_837 error.
        /// </summary>
        public static string ALTERR_DT5_837_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_837_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_837 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_837_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_837_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_837 error.
        /// </summary>
        public static string ALTERR_DT5_837_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_837_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_837 error.
        /// </summary>
        public static string ALTERR_DT5_837_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_837_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_837.
        /// </summary>
        public static string ALTERR_DT5_837_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_837_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_838 error.
        /// </summary>
        public static string ALTERR_DT5_838 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_838", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_838 error.
        /// </summary>
        public static string ALTERR_DT5_838_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_838_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_838 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_838_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_838_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_838 error.
        /// </summary>
        public static string ALTERR_DT5_838_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_838_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_838 error.
        /// </summary>
        public static string ALTERR_DT5_838_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_838_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_838.
        /// </summary>
        public static string ALTERR_DT5_838_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_838_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_839 error.
        /// </summary>
        public static string ALTERR_DT5_839 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_839", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_839 error.
        /// </summary>
        public static string ALTERR_DT5_839_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_839_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_839 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_839_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_839_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_839 error.
        /// </summary>
        public static string ALTERR_DT5_839_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_839_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_839 error.
        /// </summary>
        public static string ALTERR_DT5_839_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_839_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_839.
        /// </summary>
        public static string ALTERR_DT5_839_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_839_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_840 error.
        /// </summary>
        public static string ALTERR_DT5_840 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_840", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_840 error.
        /// </summary>
        public static string ALTERR_DT5_840_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_840_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_840 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_840_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_840_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_840 error.
        /// </summary>
        public static string ALTERR_DT5_840_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_840_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_840 error.
        /// </summary>
        public static string ALTERR_DT5_840_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_840_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_840.
        /// </summary>
        public static string ALTERR_DT5_840_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_840_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_841 error.
        /// </summary>
        public static string ALTERR_DT5_841 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_841", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_841 error.
        /// </summary>
        public static string ALTERR_DT5_841_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_841_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_841 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_841_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_841_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_841 error.
        /// </summary>
        public static string ALTERR_DT5_841_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_841_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_841 error.
        /// </summary>
        public static string ALTERR_DT5_841_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_841_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_841.
        /// </summary>
        public static string ALTERR_DT5_841_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_841_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the DT5_842 error.
        /// </summary>
        public static string ALTERR_DT5_842 {
            get {
                return ResourceManager.GetString("ALTERR_DT5_842", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the DT5_842 error.
        /// </summary>
        public static string ALTERR_DT5_842_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DT5_842_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for DT5_842 in the GUI.
        /// </summary>
        public static string ALTERR_DT5_842_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DT5_842_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the DT5_842 error.
        /// </summary>
        public static string ALTERR_DT5_842_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_842_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the DT5_842 error.
        /// </summary>
        public static string ALTERR_DT5_842_TS {
            get {
                return ResourceManager.GetString("ALTERR_DT5_842_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding DT5_842.
        /// </summary>
        public static string ALTERR_DT5_842_URL {
            get {
                return ResourceManager.GetString("ALTERR_DT5_842_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_005 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_005 {
            get {
                // The key uses the upper-case form FILETRANSFER even though the summary writes
                // FileTransfer. The lookup goes by the literal exactly as written here, not by the
                // summary.
                return ResourceManager.GetString("ALTERR_FILETRANSFER_005", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_005 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_005_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_005 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_005_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_005 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_005_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_005 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_005_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_005.
        /// </summary>
        public static string ALTERR_FILETRANSFER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_006 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_006 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_006", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_006 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_006_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_006 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_006_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_006 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_006_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_006 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_006_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_006.
        /// </summary>
        public static string ALTERR_FILETRANSFER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_007 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_007 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_007", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_007 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_007_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_007 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_007_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_007 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_007_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_007 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_007_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_007.
        /// </summary>
        public static string ALTERR_FILETRANSFER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_007_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_008 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_008 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_008", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_008 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_008_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_008 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_008_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_008 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_008_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_008 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_008_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_008.
        /// </summary>
        public static string ALTERR_FILETRANSFER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_008_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_009 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_009 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_009", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_009 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_009_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_009 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_009_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_009 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_009_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_009 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_009_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_009.
        /// </summary>
        public static string ALTERR_FILETRANSFER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_009_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_010 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_010 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_010", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_010 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_010_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_010 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_010_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_010 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_010_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_010 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_010_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_010.
        /// </summary>
        public static string ALTERR_FILETRANSFER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_010_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_014 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_014 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_014", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_014 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_014_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_014 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_014_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_014 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_014_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_014 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_014_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_014.
        /// </summary>
        public static string ALTERR_FILETRANSFER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_014_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_015 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_015 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_015", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_015 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_015_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_015 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_015_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_015 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_015_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_015 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_015_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_015.
        /// </summary>
        public static string ALTERR_FILETRANSFER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_015_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_020 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_020 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_020", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_020 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_020_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_020_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_020 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_020_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_020_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_020 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_020_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_020_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_020 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_020_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_020_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_020.
        /// </summary>
        public static string ALTERR_FILETRANSFER_020_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_020_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_021 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_021 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_021", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_021 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_021_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_021_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_021 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_021_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_021_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_021 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_021_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_021_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_021 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_021_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_021_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_021.
        /// </summary>
        public static string ALTERR_FILETRANSFER_021_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_021_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_022 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_022 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_022", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_022 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_022_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_022_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_022 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_022_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_022_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_022 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_022_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_022_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_022 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_022_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_022_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_022.
        /// </summary>
        public static string ALTERR_FILETRANSFER_022_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_022_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_100 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_100 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_100", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_100 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_100_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_100_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_100 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_100_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_100_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_100 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_100_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_100_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_100 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_100_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_100_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_100.
        /// </summary>
        public static string ALTERR_FILETRANSFER_100_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_100_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_101 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_101 {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_101", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_101 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_101_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_101_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_101 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_101_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_101_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_101 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_101_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_101_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached title for the troubleshooter of the FileTransfer_101 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_101_TS {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_101_TS", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached URL for the Lannoto article regarding FileTransfer_101.
        /// </summary>
        public static string ALTERR_FILETRANSFER_101_URL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_101_URL", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached observed effect of the FileTransfer_121 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_121 {
            get {
                // This getter follows the same rules as the DT5 entries. The literal must match
                // the resource name exactly, a missing key yields null, and each read repeats the
                // lookup against the current resourceCulture.
                return ResourceManager.GetString("ALTERR_FILETRANSFER_121", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached suggested icon to display in the GUI for the FileTransfer_121 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_121_ICON {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_121_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached recommended way to show the solutions for FileTransfer_121 in the GUI.
        /// </summary>
        public static string ALTERR_FILETRANSFER_121_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_121_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Returns the cached potential fixes to the FileTransfer_121 error.
        /// </summary>
        public static string ALTERR_FILETRANSFER_121_SOL {
            get {
                return ResourceManager.GetString("ALTERR_FILETRANSFER_121_SOL", resourceCulture);
            }
        }
    }
}
