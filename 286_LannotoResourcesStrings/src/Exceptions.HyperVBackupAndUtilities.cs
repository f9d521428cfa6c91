/*
 * Exposes error-related resource strings as static, read-only properties of the partial Exceptions
 * class, one property per resource key. Every getter passes a string literal equal to its own
 * property name, together with resourceCulture, to ResourceManager.GetString and returns the
 * result unchanged. Each read is therefore a fresh lookup, and nothing is cached in these
 * accessors. Keys form families: a base key such as ALTERR_HYPERVCBT_002 followed by companion
 * keys ending in _ICON, _SHOW, _SOL, _TS and _URL, all typed as string. Families are grouped by
 * prefix and listed in ordinal key order, from ALTERR_HISTORYPROVIDER_015 to
 * ALTERR_HYPERVGENERALUTILITIES_103; no call order is needed, and the state they share is
 * ResourceManager and resourceCulture.
 */
namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    public partial class Exceptions {
        
        /// <summary>
        /// First base key of the HISTORYPROVIDER group. The property name and the quoted key are
        /// kept identical by hand. Renaming the property without editing the literal still compiles
        /// but reads an entry that no longer matches the name, and editing only the literal changes
        /// which text every existing caller receives.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_015 {
            get {
                // The lookup runs on every get. Two reads separated by a change to resourceCulture
                // can return two different texts, so a caller that needs one stable value for a
                // single message should read the property once into a local.
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_015", resourceCulture);
            }
        }
        
        /// <summary>
        /// Companion of ALTERR_HISTORYPROVIDER_015, reached by appending _ICON to the base key. The
        /// value arrives as a string, and turning it into anything else is left to the caller.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_015_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        /// Even this _SHOW entry is returned as raw text and is never parsed here. A caller that
        /// needs a boolean or a number must parse it and decide what to do when the text does not
        /// parse or the lookup yields nothing.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_015_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// Each companion is its own resource entry. If ResourceManager is a
        /// System.Resources.ResourceManager, culture fallback is resolved separately per key, so
        /// this _SOL text and the base text can come from different cultures' resources.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_015_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Because the key is the base key plus a suffix, code that builds
        /// "ALTERR_HISTORYPROVIDER_015" + "_TS" and passes it to the same ResourceManager with the
        /// same culture reaches the same entry as this property.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_015_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _URL text is returned as a plain string, not as a Uri. Callers that build a Uri from
        /// it have to handle text that is empty, relative or not a valid address.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_015_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Second HISTORYPROVIDER family, laid out exactly like 015: the base accessor followed by
        /// _ICON, _SHOW, _SOL, _TS and _URL. Worked example: reading ALTERR_HISTORYPROVIDER_016
        /// calls GetString("ALTERR_HISTORYPROVIDER_016", resourceCulture) and returns whatever that
        /// call gives.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_016 {
            get {
                // The result goes straight back with no null check and no default text. With the
                // standard System.Resources.ResourceManager, a key found in no culture's resources
                // gives null, and that null reaches the caller unchanged.
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_016", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_016_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_016_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _SOL accessor of 016 reads "ALTERR_HISTORYPROVIDER_016_SOL". When a block is copied
        /// to add a family, the digits in the property name and in the literal must change
        /// together, or one property will read another family's text.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_016_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_016_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_016_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Third HISTORYPROVIDER family. Its six accessors differ from 016's only in the digits
        /// 017, which appear twice in each accessor: once in the name and once in the quoted key.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_017 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_017", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_017_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_017_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_017_SOL {
            get {
                // As with every getter here, the only input besides the fixed key is
                // resourceCulture. The same property therefore gives the same text for the same
                // culture, as long as the underlying resources are unchanged.
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_017_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_017_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_017_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Last HISTORYPROVIDER family in this group. The families 015 through 018, with six
        /// accessors each, give the prefix 24 properties.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_018 {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_018", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_018_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_018_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_018_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _TS value of 018 is fetched the same way as its base text. Nothing here links the
        /// two reads, so a caller combining them performs two independent lookups.
        /// </summary>
        public static string ALTERR_HISTORYPROVIDER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_018_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HISTORYPROVIDER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_HISTORYPROVIDER_018_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The HYPERCLUSTERUTILITIES group starts here, and its numbering begins again at 001. A
        /// number is unique only within its prefix, so this entry and
        /// ALTERR_HYPERVBACKUPCONTROLLER_001 further down are distinct keys, and code must always
        /// use the full key.
        /// </summary>
        public static string ALTERR_HYPERCLUSTERUTILITIES_001 {
            get {
                // The getter changes no state of its own. Reading it from logging or diagnostic
                // paths therefore has no effect on later reads, apart from whatever
                // ResourceManager itself does during a lookup.
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_001_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        /// As in every family, the _SHOW companion of HYPERCLUSTERUTILITIES_001 is a separate
        /// string entry that is read on demand. It is not derived from the base text.
        /// </summary>
        public static string ALTERR_HYPERCLUSTERUTILITIES_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Second HYPERCLUSTERUTILITIES family. Its suffixes follow the same fixed order as every
        /// family above, ICON, SHOW, SOL, TS and URL, which is also ordinal order and keeps the
        /// accessors in key order.
        /// </summary>
        public static string ALTERR_HYPERCLUSTERUTILITIES_002 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_002_SHOW {
            get {
                // Returns text for "ALTERR_HYPERCLUSTERUTILITIES_002_SHOW". Any interpretation of
                // that text, such as treating it as a switch, happens outside these accessors.
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Third HYPERCLUSTERUTILITIES family, 003, with the usual six accessors.
        /// </summary>
        public static string ALTERR_HYPERCLUSTERUTILITIES_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_003_SOL {
            get {
                // Worked example: ALTERR_HYPERCLUSTERUTILITIES_003_SOL becomes
                // GetString("ALTERR_HYPERCLUSTERUTILITIES_003_SOL", resourceCulture). Changing
                // resourceCulture before the read changes which culture's text is requested, but
                // not which key.
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Fourth HYPERCLUSTERUTILITIES family, 004. It keeps the same six-accessor layout so code
        /// that appends suffixes to "ALTERR_HYPERCLUSTERUTILITIES_004" finds a matching property
        /// for each one.
        /// </summary>
        public static string ALTERR_HYPERCLUSTERUTILITIES_004 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Fifth and last HYPERCLUSTERUTILITIES family. The families 001 through 005 give this
        /// prefix 30 accessors.
        /// </summary>
        public static string ALTERR_HYPERCLUSTERUTILITIES_005 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_005", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERCLUSTERUTILITIES_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_005_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _URL of 005 ends the HYPERCLUSTERUTILITIES group. As with the other _URL entries,
        /// the caller receives text only, and no address check is made here.
        /// </summary>
        public static string ALTERR_HYPERCLUSTERUTILITIES_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERCLUSTERUTILITIES_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The HYPERVBACKUPCONTROLLER group starts here. It has seven consecutive families, 001 to
        /// 007, and with 42 accessors it is the largest group in this file.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPCONTROLLER_001 {
            get {
                // The culture is passed explicitly rather than left out. With the standard
                // ResourceManager.GetString(string, CultureInfo), a null culture means the current
                // thread's UI culture is used, so the result then depends on the calling thread.
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Second HYPERVBACKUPCONTROLLER family, 002, with the base key and the five suffixed
        /// companions.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPCONTROLLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Family 003 of HYPERVBACKUPCONTROLLER. Its keys differ from 002's only in the number, and
        /// each property reads exactly the key spelled in its own literal.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPCONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_003_SOL {
            get {
                // Reads "ALTERR_HYPERVBACKUPCONTROLLER_003_SOL". Because the lookup is by exact
                // key, a typo in either the name or the literal would not be caught by the
                // compiler.
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Family 004 of HYPERVBACKUPCONTROLLER.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPCONTROLLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Family 005 of HYPERVBACKUPCONTROLLER. Like the others, it is a group of independent
        /// string lookups that share only the 005 prefix.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPCONTROLLER_005 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_005", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_005_SOL {
            get {
                // Worked example: a caller wanting the base text and the _SOL text of 005 reads
                // ALTERR_HYPERVBACKUPCONTROLLER_005 and then this property, which makes two
                // GetString calls with the same resourceCulture.
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Family 006 of HYPERVBACKUPCONTROLLER.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPCONTROLLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_006", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Family 007 is the last of HYPERVBACKUPCONTROLLER and brings the group to seven families
        /// of six accessors each.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPCONTROLLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_007", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_007_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_007_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_007_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_007_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPCONTROLLER_007_URL {
            get {
                // Ends the HYPERVBACKUPCONTROLLER group with the _URL text of 007, returned
                // unchanged.
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPCONTROLLER_007_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The HYPERVBACKUPGROUPCONTROLLERS group starts here. Its numbers do not run
        /// consecutively: the next family after 001 is 003, so code must not assume that every
        /// number in a range has accessors.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_SOL {
            get {
                // Reads the _SOL entry of HYPERVBACKUPGROUPCONTROLLERS_001 with the same culture
                // as every other accessor in this file.
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Second and last HYPERVBACKUPGROUPCONTROLLERS family, numbered 003. The group has 12
        /// accessors in total.
        /// </summary>
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The HYPERVCBT group has a single family here, numbered 002, with the standard six
        /// accessors.
        /// </summary>
        public static string ALTERR_HYPERVCBT_002 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVCBT_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVCBT_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVCBT_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVCBT_002_SHOW {
            get {
                // Returns the _SHOW text of HYPERVCBT_002 as a string. The caller decides how that
                // text is used.
                return ResourceManager.GetString("ALTERR_HYPERVCBT_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVCBT_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVCBT_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVCBT_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVCBT_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVCBT_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVCBT_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The HYPERVDISKRESTORECONTROLLER group also has a single family, 001, with six accessors.
        /// </summary>
        public static string ALTERR_HYPERVDISKRESTORECONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVDISKRESTORECONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVDISKRESTORECONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVDISKRESTORECONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVDISKRESTORECONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVDISKRESTORECONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVDISKRESTORECONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVDISKRESTORECONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVDISKRESTORECONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVDISKRESTORECONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVDISKRESTORECONTROLLER_001_URL {
            get {
                // The _URL text of the only HYPERVDISKRESTORECONTROLLER family. A caller that
                // builds a Uri from it must handle text that is not a valid address.
                return ResourceManager.GetString("ALTERR_HYPERVDISKRESTORECONTROLLER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The HYPERVGENERALUTILITIES group starts here with 001. It runs through 002 and 003 and
        /// then jumps to 103, so this is another group where the numbers are not contiguous.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_001 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Second HYPERVGENERALUTILITIES family, 002, in the six-accessor layout.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_002 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Third HYPERVGENERALUTILITIES family, 003. The next family in key order is 103, not 004.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_003_SOL {
            get {
                // Worked example: ALTERR_HYPERVGENERALUTILITIES_003_SOL passes
                // "ALTERR_HYPERVGENERALUTILITIES_003_SOL" and resourceCulture to GetString and
                // returns the resulting string.
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Five accessors form this family: the base key plus _ICON, _SHOW, _SOL and _TS. Code that
        /// builds property or key names for 103 should use only those five.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_103 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_103", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_103_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _SHOW entry of 103 follows the same rule as every other _SHOW here: it is returned
        /// as unparsed text.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_103_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Last accessor in the file. Like all the others, it returns the lookup result for its own
        /// key, "ALTERR_HYPERVGENERALUTILITIES_103_TS", unchanged and uncached.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_103_TS", resourceCulture);
            }
        }
    }
}
