/*
 * Exposes localized strings for a set of error codes as static, read-only properties of the
 * partial ErrorMessagesV4 class. Every getter makes the same single call,
 * ResourceManager.GetString, and returns whatever that lookup yields. Each call passes a string
 * key identical to the property's own name, together with the shared resourceCulture value.
 * Entries come in groups of six per code: a base key plus _ICON, _SHOW, _SOL, _TS and _URL
 * variants. The groups cover two WANBKMANAGER codes, twenty-two WANFILEMANAGER codes and one
 * WCFROLLBACK code. The getters hold no state of their own, so the resource data and culture in
 * effect at the moment of each read decide the result.
 */
namespace Lannoto.Resources.Strings {
    public partial class ErrorMessagesV4 {
        /// <summary>
        /// Static and get-only, so callers read it as ErrorMessagesV4.ALTERR_WANBKMANAGER_223
        /// without creating an instance, and any attempt to assign it fails at compile time. It is
        /// the base entry of the six that share code 223; the five siblings below differ only by
        /// the suffix on the key.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_223 {
            get {
                // The literal key, not the property name, chooses the resource entry: renaming the
                // property leaves this lookup unchanged, while editing the string makes the getter
                // read a different entry. resourceCulture is read afresh on every call, so the
                // returned text follows whatever culture it holds at that moment.
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_223", resourceCulture);
            }
        }

        /// <summary>
        /// The key is built as the base key plus "_ICON": "ALTERR_WANBKMANAGER_223" + "_ICON" gives
        /// "ALTERR_WANBKMANAGER_223_ICON". The result is a plain string from the same lookup;
        /// nothing here loads, checks or converts it into any other type.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_223_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_223_ICON", resourceCulture);
            }
        }

        /// <summary>
        /// Returns a string, not a bool; the getter does no parsing, so whatever text the entry
        /// holds reaches the caller unchanged and any interpretation of it happens at the call
        /// site.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_223_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_223_SHOW", resourceCulture);
            }
        }

        /// <summary>
        /// Nothing in the code links this entry to ALTERR_WANBKMANAGER_223 except the shared key
        /// prefix. A caller that needs all six pieces of one code must read each property
        /// separately, and each read is its own lookup.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_223_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_223_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// No try or catch surrounds the lookup, so any exception that ResourceManager.GetString
        /// raises passes straight to the caller of this property.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_223_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_223_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Returns the raw text rather than a System.Uri; no parsing or validation happens here, so
        /// a malformed value only shows up where the caller turns it into an address.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_223_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_223_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Second and last WANBKMANAGER code. These two groups sit before the WANFILEMANAGER groups
        /// because the keys follow ordinal text order: after the shared "ALTERR_WAN", 'B' comes
        /// before 'F'.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_230 {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_230", resourceCulture);
            }
        }

        /// <summary>
        /// Each read repeats the lookup, with no caching in this getter. A caller that needs the
        /// same text many times can store the returned string, at the cost of not seeing a later
        /// change of resourceCulture.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_230_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_230_ICON", resourceCulture);
            }
        }

        /// <summary>
        /// Same pattern as its 223 counterpart: only the number inside the key differs, so copying
        /// a group for a new code means changing that number consistently in all six literals.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_230_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_230_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANBKMANAGER_230_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_230_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// _TS entry for code 230, read through the same single lookup as its siblings; its content
        /// is not checked or converted here.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_230_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_230_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Closes the 230 group. Keys stay unique across groups because the code number sits in
        /// every key, so ALTERR_WANBKMANAGER_230_URL and ALTERR_WANBKMANAGER_223_URL never read the
        /// same entry.
        /// </summary>
        public static string ALTERR_WANBKMANAGER_230_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANBKMANAGER_230_URL", resourceCulture);
            }
        }

        /// <summary>
        /// First of twenty-two WANFILEMANAGER codes: 001 to 004, 039, and 870 through 886. The
        /// numbers are zero-padded to three digits, which keeps text order and numeric order the
        /// same; for example, "004" &lt; "039" &lt; "870" holds both ways.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_001", resourceCulture);
            }
        }

        /// <summary>
        /// Like every _ICON member, this key is the base key with "_ICON" appended, here
        /// "ALTERR_WANFILEMANAGER_001_ICON".
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_001_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// Two consecutive reads of this property can return different text if resourceCulture
        /// changes between them, since the getter keeps no copy of an earlier result.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 002 repeats the six-member layout exactly. The getters share no helper, so within
        /// this file each key literal is the only place its entry name appears.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_002", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_002_ICON", resourceCulture);
            }
        }

        /// <summary>
        /// _SHOW for code 002: plain text again, with no conversion to a flag inside the getter.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_002_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 003. Every getter is a separate property rather than an indexer over a code number,
        /// so a caller chooses the entry at compile time; a code held in a variable cannot be
        /// looked up through these members.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_003", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_003_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 004, last of the low-numbered run. The next group jumps to 039 and then to 870;
        /// only the codes listed here have properties, so a number between them has no member in
        /// this class.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_004", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_004_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 039. Its leading zero is part of the key: "ALTERR_WANFILEMANAGER_39" is a different
        /// name from "ALTERR_WANFILEMANAGER_039", so dropping the zero would point at another
        /// entry.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_039 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_039", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_039_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_039_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_039_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_039_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_039_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_039_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_039_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_039_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_039_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_039_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 870 opens the run of seventeen consecutive codes, 870 to 886, each with the same
        /// six getters. The run has no gaps, so code 870 + n has a group below for each n from 0 to
        /// 16.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_870 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_870", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_870_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_870_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_870_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_870_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_870_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_870_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_870_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_870_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_870_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_870_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 871. Its properties differ from those of 870 only in the number inside the key, so
        /// a mistyped digit here would read another code's entry instead of failing to compile.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_871 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_871", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_871_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_871_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_871_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_871_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_871_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_871_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_871_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_871_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_871_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_871_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 872. The base property carries no suffix, so its key is the prefix itself; the five
        /// suffixed keys extend it and never collide with it.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_872 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_872", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_872_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_872_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_872_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_872_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_872_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_872_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_872_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_872_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_872_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_872_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 873, same layout. Return values go to the caller as-is: none of these getters
        /// trims, formats or fills in placeholders in the text.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_873 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_873", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_873_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_873_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_873_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_873_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_873_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_873_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_873_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_873_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_873_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_873_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 874. As with every member here, the property is static, so its value depends on no
        /// instance, only on the resource data and resourceCulture at call time.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_874 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_874", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_874_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_874_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_874_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_874_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_874_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_874_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_874_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_874_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_874_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_874_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 875, with the same six keys. The getter builds nothing of its own; whatever
        /// GetString returns is handed back directly.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_875 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_875", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_875_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_875_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_875_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_875_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_875_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_875_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_875_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_875_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_875_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_875_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 876. Removing one of the six properties would leave its resource entry in place but
        /// unreachable through this class, while the other five keep working.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_876 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_876", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_876_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_876_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_876_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_876_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_876_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_876_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_876_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_876_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_876_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_876_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 877, the eighth group of the 870 run when 870 counts as the first.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_877 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_877", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_877_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_877_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_877_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_877_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_877_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_877_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_877_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_877_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_877_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_877_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 878. The suffixed properties can be read in any order and independently; none of
        /// them relies on the base property being read first.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_878 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_878", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_878_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_878_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_878_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_878_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_878_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_878_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_878_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_878_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_878_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_878_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 879. Its _URL key, "ALTERR_WANFILEMANAGER_879_URL", comes from appending "_URL" to
        /// the base key, the same rule every group follows.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_879 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_879", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_879_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_879_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_879_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_879_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_879_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_879_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_879_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_879_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_879_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_879_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 880. The step from 879 to 880 keeps three digits, so the group still sorts after
        /// 879 in the ordinal order these members follow.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_880 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_880", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_880_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_880_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_880_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_880_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_880_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_880_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_880_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_880_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_880_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_880_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 881. Each of its getters runs exactly one statement, a single GetString call, so
        /// the cost of a read is that lookup alone.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_881 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_881", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_881_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_881_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_881_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_881_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_881_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_881_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_881_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_881_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_881_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_881_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 882, same six members. If the resource entry is renamed, only the literal needs to
        /// change for the lookup to keep working; the property name can stay as it is.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_882 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_882", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_882_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_882_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_882_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_882_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_882_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_882_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_882_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_882_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_882_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_882_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 883. The getter reads the shared static resourceCulture and itself writes nothing,
        /// so reading it does not alter what later reads of other properties return.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_883 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_883", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_883_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_883_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_883_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_883_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_883_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_883_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_883_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_883_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_883_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_883_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 884, the fifteenth group in the 870 run.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_884 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_884", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_884_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_884_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_884_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_884_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_884_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_884_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_884_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_884_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_884_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_884_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 885, one before the last WANFILEMANAGER code.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_885 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_885", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_885_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_885_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_885_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_885_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_885_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_885_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_885_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_885_TS", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_885_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_885_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 886, the last WANFILEMANAGER group. A new code after it belongs here to keep the
        /// ordinal order, before the WCFROLLBACK group, since "WAN" sorts before "WCF".
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_886 {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_886", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_886_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_886_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_886_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_886_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_886_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_886_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WANFILEMANAGER_886_TS {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_886_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Ends the WANFILEMANAGER run: "ALTERR_WANFILEMANAGER_886_URL" is the last key with that
        /// prefix.
        /// </summary>
        public static string ALTERR_WANFILEMANAGER_886_URL {
            get {
                return ResourceManager.GetString("ALTERR_WANFILEMANAGER_886_URL", resourceCulture);
            }
        }

        /// <summary>
        /// The only WCFROLLBACK code. It shares the number 001 with ALTERR_WANFILEMANAGER_001, but
        /// the prefix is part of the key, so the two properties read separate entries.
        /// </summary>
        public static string ALTERR_WCFROLLBACK_001 {
            get {
                return ResourceManager.GetString("ALTERR_WCFROLLBACK_001", resourceCulture);
            }
        }

        /// <summary>
        /// Key "ALTERR_WCFROLLBACK_001_ICON", the base key plus "_ICON", as in the other groups.
        /// </summary>
        public static string ALTERR_WCFROLLBACK_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_WCFROLLBACK_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_WCFROLLBACK_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_WCFROLLBACK_001_SHOW", resourceCulture);
            }
        }

        /// <summary>
        /// _SOL entry of the WCFROLLBACK code; like the others, it returns text only and leaves any
        /// use of it to the caller.
        /// </summary>
        public static string ALTERR_WCFROLLBACK_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_WCFROLLBACK_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_WCFROLLBACK_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_WCFROLLBACK_001_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Last member of the class in this file. ResourceManager and resourceCulture are used
        /// unqualified throughout, so they resolve within ErrorMessagesV4's scope and are shared by
        /// every getter shown here.
        /// </summary>
        public static string ALTERR_WCFROLLBACK_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_WCFROLLBACK_001_URL", resourceCulture);
            }
        }
    }
}
