/*
 * Exposes localized text entries as static string properties of the partial class Exceptions, one
 * property per resource key, grouped by error code. Every getter passes a key string equal to its
 * own name, together with resourceCulture, to ResourceManager.GetString, and returns whatever that
 * call returns. Nothing is cached in these getters, so each read looks the entry up again and
 * follows whatever culture resourceCulture holds at that moment. Most codes come as a block of six
 * keys: the bare code, then the same code with the _ICON, _SHOW, _SOL, _TS and _URL suffixes. The
 * properties keep no state of their own and can be read in any order.
 */
namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        /// <summary>
        /// The key literal inside the getter and the property name are written separately. They
        /// match for every property here, so renaming one without the other would make the property
        /// read a different entry than its name suggests. Properties are laid out in ordinal order
        /// of their keys, codes first and then suffixes within each code, so a new entry belongs at
        /// the place its key sorts to.
        /// </summary>
        public static string ALTERR_DATASTOREHELPER_002 {
            get {
                // Reading Exceptions.ALTERR_DATASTOREHELPER_002 runs
                // GetString("ALTERR_DATASTOREHELPER_002", resourceCulture) on every access. If
                // resourceCulture changes between two reads, the two reads can return text for
                // different cultures.
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_002", resourceCulture);
            }
        }
        /// <summary>
        /// A suffix is part of the key, not a modifier applied to the bare code's value.
        /// ALTERR_DATASTOREHELPER_002_ICON is therefore a separate entry with its own per-culture
        /// text, and reading it never consults ALTERR_DATASTOREHELPER_002.
        /// </summary>
        public static string ALTERR_DATASTOREHELPER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_002_ICON", resourceCulture);
            }
        }
        /// <summary>
        /// _SHOW comes back as a string like every other key here. Any reading of it as a flag or
        /// number is left to the caller, and this getter performs no parsing.
        /// </summary>
        public static string ALTERR_DATASTOREHELPER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_002_SHOW", resourceCulture);
            }
        }
        /// <summary>
        /// _SOL sorts after _SHOW because 'H' comes before 'O' at the second letter of the suffix.
        /// This follows the same ordinal ordering that places _ICON first and _URL last within each
        /// block.
        /// </summary>
        public static string ALTERR_DATASTOREHELPER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_002_SOL", resourceCulture);
            }
        }
        /// <summary>
        /// _TS is the fifth key of the block and is fetched the same way, with the same culture
        /// argument as its siblings.
        /// </summary>
        public static string ALTERR_DATASTOREHELPER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_002_TS", resourceCulture);
            }
        }
        /// <summary>
        /// _URL is also returned as a plain string rather than a Uri, so any validation or parsing
        /// of the value happens wherever it is consumed. This property closes the six-key block for
        /// DATASTOREHELPER_002, and the next property starts a new code.
        /// </summary>
        public static string ALTERR_DATASTOREHELPER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATASTOREHELPER_002_URL", resourceCulture);
            }
        }
        /// <summary>
        /// The DATATRANSFER codes come after DATASTOREHELPER because 'T' sorts after 'S' at the
        /// fifth character. Within this group, 011, 012 and 013 are consecutive, and each has the
        /// full block of six keys.
        /// </summary>
        public static string ALTERR_DATATRANSFER_011 {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_011", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_011_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_011_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_011_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_011_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_011_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 012 repeats the same six-key pattern as 011. Only the number inside the key
        /// differs, so the two codes are looked up independently.
        /// </summary>
        public static string ALTERR_DATATRANSFER_012 {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_012", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_012_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_012_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_012_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_012_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_012_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 013 ends the DATATRANSFER group. Its _URL property is the last key beginning with
        /// ALTERR_DATATRANSFER.
        /// </summary>
        public static string ALTERR_DATATRANSFER_013 {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_013", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_013_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_013_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_013_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_013_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATATRANSFER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATATRANSFER_013_URL", resourceCulture);
            }
        }
        /// <summary>
        /// DATAVERIFICATIONCONTROLLER keys follow DATATRANSFER because 'V' sorts after 'T'. This
        /// group's numbers do not run contiguously: 002 is followed directly by 006, with no
        /// accessor for the numbers in between.
        /// </summary>
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_002", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_002_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_002_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_002_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_002_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 006 starts the run that continues through 011 without gaps. Each code in that run
        /// carries all six suffixes.
        /// </summary>
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_006", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_006_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_006_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_006_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_006_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_006_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Like every getter here, the code 007 entries pass resourceCulture unchanged, so all six
        /// of its keys resolve against the same culture as long as that value is not changed
        /// between reads.
        /// </summary>
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_007", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_007_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_007_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_007_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_007_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_007_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_008", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_008_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_008_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_008_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_008_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_008_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_009", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_009_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_009_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_009_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_009_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_009_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 010 sorts after 009 as text because the numbers are zero-padded to three digits.
        /// Comparing "009" with "010", the second character '0' is less than '1', so string order
        /// matches numeric order.
        /// </summary>
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_010 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_010", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_010_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_010_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_010_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_010_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_010_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 011 is the last DATAVERIFICATIONCONTROLLER code; its _URL property ends that group.
        /// </summary>
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_011 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_011", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_011_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_011_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_011_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_011_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFICATIONCONTROLLER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFICATIONCONTROLLER_011_URL", resourceCulture);
            }
        }
        /// <summary>
        /// DATAVERIFY keys follow DATAVERIFICATIONCONTROLLER because, at the tenth character, 'Y'
        /// sorts after 'I'. This group runs from 001 through 011 with no gaps, and each of its
        /// codes has the full six-key block.
        /// </summary>
        public static string ALTERR_DATAVERIFY_001 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_001", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_001_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_001_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_001_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_001_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_001_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 002 keeps the same layout as 001. The bare key is listed first, followed by the
        /// five suffixed keys in ordinal order.
        /// </summary>
        public static string ALTERR_DATAVERIFY_002 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_002", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_002_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_002_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_002_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_002_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_002_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_003 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_003", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_003_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_003_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_003_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_003_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_003_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_004 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_004", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_004_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_004_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_004_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_004_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_004_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_005 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_005", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_005_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_005_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_005_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_005_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_005_URL", resourceCulture);
            }
        }
        /// <summary>
        /// The getters for code 006 have the same shape as every other getter here: no argument
        /// checks, no fallback text and no caching. Whatever GetString returns for the key and
        /// culture is passed straight to the caller.
        /// </summary>
        public static string ALTERR_DATAVERIFY_006 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_006", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_006_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_006_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_006_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_006_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_006_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_007 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_007", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_007_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_007_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_007_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_007_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_007_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_008 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_008", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_008_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_008_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_008_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_008_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_008_URL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_009 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_009", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_009_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_009_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_009_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_009_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_009_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 010 comes after 009 by the same zero-padding rule described above. Without the
        /// padding, "10" would sort before "9" as a string.
        /// </summary>
        public static string ALTERR_DATAVERIFY_010 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_010", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_010_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_010_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_010_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_010_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_010_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 011 ends the DATAVERIFY group.
        /// </summary>
        public static string ALTERR_DATAVERIFY_011 {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_011", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_011_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_011_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_011_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_011_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATAVERIFY_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATAVERIFY_011_URL", resourceCulture);
            }
        }
        /// <summary>
        /// DATE_INVALIDDAYOFMONTH sorts after every DATA key because 'E' comes after 'A' at the
        /// fourth character. It is the only code in its group and has the full six-key block.
        /// </summary>
        public static string ALTERR_DATE_INVALIDDAYOFMONTH_001 {
            get {
                return ResourceManager.GetString("ALTERR_DATE_INVALIDDAYOFMONTH_001", resourceCulture);
            }
        }
        public static string ALTERR_DATE_INVALIDDAYOFMONTH_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATE_INVALIDDAYOFMONTH_001_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DATE_INVALIDDAYOFMONTH_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATE_INVALIDDAYOFMONTH_001_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DATE_INVALIDDAYOFMONTH_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATE_INVALIDDAYOFMONTH_001_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DATE_INVALIDDAYOFMONTH_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DATE_INVALIDDAYOFMONTH_001_TS", resourceCulture);
            }
        }
        public static string ALTERR_DATE_INVALIDDAYOFMONTH_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DATE_INVALIDDAYOFMONTH_001_URL", resourceCulture);
            }
        }
        /// <summary>
        /// DBCONT keys come last because 'B' sorts after 'A' at the second character. The codes in
        /// this group are 001, 003, 004 and 011, so the numbers are not contiguous.
        /// </summary>
        public static string ALTERR_DBCONT_001 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_001", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_001_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_001_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_001_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_001_TS", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_001_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 003 follows 001 directly and repeats the six-key block.
        /// </summary>
        public static string ALTERR_DBCONT_003 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_003", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_003_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_003_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_003_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_003_TS", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_003_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 004 also carries all six suffixed and unsuffixed keys.
        /// </summary>
        public static string ALTERR_DBCONT_004 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_004", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_004_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_004_SHOW", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_004_SOL", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_004_TS", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_004_URL", resourceCulture);
            }
        }
        /// <summary>
        /// Code 011 has only four accessors: the bare key plus _ICON, _SHOW and _SOL. No _TS or
        /// _URL property exists for this code, so code that builds property or key names from the
        /// six-suffix pattern cannot rely on those two being available here.
        /// </summary>
        public static string ALTERR_DBCONT_011 {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_011", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_011_ICON", resourceCulture);
            }
        }
        public static string ALTERR_DBCONT_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_011_SHOW", resourceCulture);
            }
        }
        /// <summary>
        /// _SOL for DBCONT_011 is the last accessor in the class body, and it is looked up in the
        /// same way as every other key.
        /// </summary>
        public static string ALTERR_DBCONT_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DBCONT_011_SOL", resourceCulture);
            }
        }
    }
}
