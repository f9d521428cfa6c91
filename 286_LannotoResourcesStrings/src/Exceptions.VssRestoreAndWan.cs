/*
 * Exposes localized text for a set of alert codes as static read-only string properties, each of
 * which looks up the resource entry whose name equals the property name for the culture held in
 * resourceCulture. The properties keep no state of their own, and every read goes through
 * ResourceManager.GetString, so the result always reflects the culture in effect at the moment of
 * reading. Every code except VSSMETADATA_453 carries six entries: the bare name plus _ICON, _SHOW,
 * _SOL, _TS and _URL variants. Because the class is partial, these members join the rest of
 * Exceptions at compile time and share its ResourceManager and resourceCulture.
 */
namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        /// In this file the 453 code has only _SHOW, _SOL, _TS and _URL entries, so it is the one
        /// group here without a bare key or an _ICON property; every other code below has all six.
        /// Each getter returns null rather than throwing when the resource data loads but holds no
        /// entry under this exact name.
        /// </summary>
        public static string ALTERR_VSSMETADATA_453_SHOW {
            get {
                // GetString compares names case-sensitively by default, so the literal has to
                // match the stored entry name exactly. When resourceCulture is null, the lookup
                // uses the current thread's UI culture. A name absent from that culture falls back
                // through its parent cultures to the neutral resources.
                return ResourceManager.GetString("ALTERR_VSSMETADATA_453_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSMETADATA_453_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSMETADATA_453_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSMETADATA_453_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSMETADATA_453_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like the other _URL entries, the value is returned as plain text; nothing in this getter
        /// parses or checks its form.
        /// </summary>
        public static string ALTERR_VSSMETADATA_453_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSMETADATA_453_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The bare key and its five suffixed variants are separate lookups with no link between
        /// them in code, so a caller reading several of them makes one GetString call each.
        /// Fallback works per name, so the bare entry can come from a specific culture while the
        /// _URL entry comes from the neutral resources if only the bare one exists in that culture.
        /// </summary>
        public static string ALTERR_VSSPROVIDER_543 {
            get {
                return ResourceManager.GetString("ALTERR_VSSPROVIDER_543", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like every other member here, the _ICON value is returned as a string; turning it into
        /// an image or any other type is left to whoever reads it.
        /// </summary>
        public static string ALTERR_VSSPROVIDER_543_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSPROVIDER_543_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSPROVIDER_543_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSPROVIDER_543_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSPROVIDER_543_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSPROVIDER_543_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSPROVIDER_543_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSPROVIDER_543_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// If no resource data can be found for the requested culture or any fallback, GetString
        /// throws MissingManifestResourceException instead of returning null. Such a setup
        /// therefore fails on the first read of any property in this class, not on this one alone.
        /// </summary>
        public static string ALTERR_VSSPROVIDER_543_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSPROVIDER_543_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The VSSRESTORE codes in this file are 001 to 005, 100 to 104, 1286 and 422. Nothing here
        /// builds a key from a number, so each code needs its own six getters plus matching
        /// resource entries.
        /// </summary>
        public static string ALTERR_VSSRESTORE_001 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_001", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_001_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_002 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_002", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_002_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// Worked example of fallback: with resourceCulture set to fr-CA, reading this property
        /// first checks the fr-CA resources for ALTERR_VSSRESTORE_002_URL, then fr, then the
        /// neutral resources. It returns the first match, or null if none of them has the entry.
        /// </summary>
        public static string ALTERR_VSSRESTORE_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_003 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_003", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_003_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_004 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_004", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// 005 ends the first VSSRESTORE run; the next code in this file is 100, so numbers 006 to
        /// 099 have no properties here.
        /// </summary>
        public static string ALTERR_VSSRESTORE_005 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_005", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The text comes back exactly as it is held in the resource entry. This getter applies no
        /// formatting arguments or trimming, so any combination with runtime values happens after
        /// the read.
        /// </summary>
        public static string ALTERR_VSSRESTORE_100 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_100", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_100_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_100_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_100_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_100_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_100_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_100_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_100_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_100_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_100_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_100_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_101 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_101", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_101_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_101_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_101_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_101_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_101_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_101_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// A null name passed to GetString throws ArgumentNullException. That cannot happen in this
        /// file, because every key is a non-null string literal.
        /// </summary>
        public static string ALTERR_VSSRESTORE_101_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_101_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_101_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_101_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_102 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_102", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_102_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_102_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_102_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_102_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_102_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_102_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_102_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_102_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_102_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_102_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// An entry stored with an empty value comes back as an empty string, which differs from
        /// the null returned for an absent name. A caller that checks only for null therefore
        /// treats an empty entry as present.
        /// </summary>
        public static string ALTERR_VSSRESTORE_103 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_103", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_103_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_103_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_103_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_103_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_103_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_103_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_103_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_103_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_103_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_103_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_104 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_104", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_104_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_104_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_104_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_104_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_104_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Members follow the ordinal order of their names rather than numeric order, which is why
        /// 1286 sits after 104. Comparing "104" with "1286" character by character, both start with
        /// '1', and then '0' is less than '2'.
        /// </summary>
        public static string ALTERR_VSSRESTORE_1286 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_1286", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_1286_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_1286_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_1286_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_1286_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_1286_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_1286_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_1286_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_1286_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_1286_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_1286_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// 422 closes the VSSRESTORE run for the same reason: its first digit '4' is greater than
        /// the '0' or '1' that begins every other VSSRESTORE number here.
        /// </summary>
        public static string ALTERR_VSSRESTORE_422 {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_422", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_422_ICON {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_422_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_422_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_422_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_422_SOL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_422_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_422_TS {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_422_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_VSSRESTORE_422_URL {
            get {
                return ResourceManager.GetString("ALTERR_VSSRESTORE_422_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// WANBKMANAGER sorts after VSSRESTORE because 'W' follows 'V'. This single code, 123,
        /// carries the full six-entry set.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_123 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_123", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_123_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_123_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_123_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_123_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_123_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_123_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_123_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_123_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANBKMANAGER_123_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_123_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Codes 001 to 004 follow with the same six entries each. Because the key is only a string
        /// literal, renaming a property without renaming its resource entry, or the reverse, still
        /// compiles and leaves the getter returning null.
        /// </summary>
        public static string ALTERR_WANHANDSHAKEPROXY_001 {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_001", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Each read repeats the lookup, and the property keeps no copy of the result. A change to
        /// resourceCulture, or to the thread's UI culture while resourceCulture is null, can
        /// therefore make two reads of the same property return different text.
        /// </summary>
        public static string ALTERR_WANHANDSHAKEPROXY_002 {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_002", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_002_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_003 {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_003", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Within a code, the suffixes also sort ordinally. That puts the bare key first, since a
        /// name that is a prefix of another sorts before it, and then _ICON, _SHOW, _SOL, _TS and
        /// _URL.
        /// </summary>
        public static string ALTERR_WANHANDSHAKEPROXY_004 {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_004", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_WANHANDSHAKEPROXY_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_004_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// This is the last member here; a new entry placed after it keeps the ordinal order only
        /// if its name sorts after ALTERR_WANHANDSHAKEPROXY_004_URL.
        /// </summary>
        public static string ALTERR_WANHANDSHAKEPROXY_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANHANDSHAKEPROXY_004_URL", resourceCulture);
            }
        }
    }
}
