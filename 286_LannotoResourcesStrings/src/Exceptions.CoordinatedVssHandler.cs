/*
 * Exposes a fixed set of localized strings as static read-only properties, so callers name a
 * message by a compile-checked member instead of repeating its key text. Every getter passes its
 * own name, as a string literal, to ResourceManager.GetString together with resourceCulture, and
 * returns what that lookup yields without caching or changing it. ResourceManager and
 * resourceCulture must be static, since static getters reach them without an instance, and they
 * are the only state the properties share. The 150 keys fall into prefix families that differ by
 * suffixes such as _ICON, _SHOW, _SOL, _TS and _URL, and within each prefix every number carries
 * the same set of suffixes.
 */
namespace Lannoto.Resources.Strings {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    public partial class Exceptions {

        /// <summary>
        /// This prefix appears here with only the _TS and _URL suffixes and no base key, and its
        /// key mixes upper and lower case. The literal must keep that exact spelling, because the
        /// lookup receives it character for character: the call passes
        /// "ALTERR_CONFIGREPOS_Dataverification_001_TS", not an upper-cased form.
        /// </summary>
        public static string ALTERR_CONFIGREPOS_Dataverification_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_Dataverification_001_TS", resourceCulture);
            }
        }

        /// <summary>
        /// The getter reads resourceCulture on each call rather than once. If that field changes
        /// between two reads of this property, the two results may come from different cultures.
        /// </summary>
        public static string ALTERR_CONFIGREPOS_Dataverification_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_CONFIGREPOS_Dataverification_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Opens the largest family: numbers 001 to 018, each with a base key followed by _ICON,
        /// _SHOW, _SOL, _TS and _URL, which gives 18 × 6 = 108 properties. A new number for this
        /// prefix needs all six entries to keep the pattern, so that any suffix can be read for any
        /// number.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_001", resourceCulture);
            }
        }

        /// <summary>
        /// The property name and the key literal are two separate copies of the same text. The
        /// compiler checks neither against the other nor against the resource data, so a
        /// one-character slip such as _ICN in the literal builds cleanly and only shows up at run
        /// time.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_001_ICON", resourceCulture);
            }
        }

        /// <summary>
        /// Nothing is cached: each read of this property calls GetString again. Code that reads it
        /// in a loop repeats the lookup every time, so keep the result in a local when it is used
        /// many times.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_001_SHOW", resourceCulture);
            }
        }

        /// <summary>
        /// As a static getter with no parameters, this cannot choose a culture per call. The
        /// culture comes only from resourceCulture, so a caller that wants a specific language must
        /// set that shared field, which also changes the result of every other property in the
        /// class.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_001_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// _TS sits between _SOL and _URL because the members follow the ordinal order of their
        /// keys: the base key comes first as the shortest prefix, then I &lt; S &lt; T &lt; U, and
        /// SHOW comes before SOL because H &lt; O. Placing new entries in that order keeps each
        /// number's six properties together.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_001_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Example trace: reading this property passes the literal
        /// "ALTERR_COORDINATEDVSSHANDLER_001_URL" and the current resourceCulture to GetString. The
        /// string it returns is handed back as is, with no trimming, formatting or null check.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Number 002 repeats the 001 layout exactly; only the three digits in the name and the
        /// literal change. Renumbering an entry means editing both copies of the digits in all six
        /// of its properties.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_002", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_002_URL", resourceCulture);
            }
        }

        /// <summary>
        /// The getter writes no field, so reading properties in any order, or any number of times,
        /// leaves the state of the class unchanged.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_003", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_003_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Callers receive the text, not the key. Because each name equals its key,
        /// nameof(ALTERR_COORDINATEDVSSHANDLER_004) yields the key text whenever the key itself is
        /// needed, for example in a log line.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_004", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_004_URL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_005 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_005", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_005_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Each number has six separate getters, so a caller that collects every suffix for number
        /// 006 reads six properties and triggers six independent lookups.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_006", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_006_URL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_007", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_007_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_007_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_007_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_007_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_007_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_007_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_007_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_007_URL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_008 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_008", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_008_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_008_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_008_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_008_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_008_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_008_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_008_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_008_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Padding to three digits is what puts 009 before 010 in ordinal order: comparing "009"
        /// with "010", the second characters are 0 and 1, and 0 sorts first. Without padding, "9"
        /// and "10" would compare by their first characters, and 10 would come first.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_009 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_009", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_009_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_009_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_009_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_009_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_009_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_009_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_009_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_009_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_009_URL", resourceCulture);
            }
        }

        /// <summary>
        /// From 010 onward the leading zero stays, so every number is three characters wide and
        /// numeric order matches key order up to 999.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_010 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_010", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_010_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_010_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_010_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_010_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_010_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_010_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_010_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_010_URL", resourceCulture);
            }
        }

        /// <summary>
        /// A base key and its suffixed keys are separate entries. Changing the text of
        /// ALTERR_COORDINATEDVSSHANDLER_011 leaves the _SOL, _TS and other values for 011 as they
        /// were.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_011 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_011", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_011_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_011_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_011_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_011_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_011_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_011_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_011_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_011_URL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_012 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_012", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_012_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_012_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_012_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_012_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_012_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_012_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_012_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_012_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_012_URL", resourceCulture);
            }
        }

        /// <summary>
        /// None of these properties has a setter, so callers cannot replace a message through this
        /// class. The returned text changes only through the resource data or through
        /// resourceCulture.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_013 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_013", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_013_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_013_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_013_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_013_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_013_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_013_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_013_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_013_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_013_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_013_URL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_014 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_014", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_014_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_014_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_014_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_014_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_014_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_014_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_014_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_014_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_014_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_014_URL", resourceCulture);
            }
        }

        /// <summary>
        /// The getter does no string formatting. If a returned message contains placeholders, the
        /// caller must fill them after reading this property, for example with string.Format.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_015 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_015", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_015_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_015_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_015_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_015_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_015_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_015_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_015_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_015_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_015_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_015_URL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_016 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_016", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_016_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_016_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_016_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_016_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_016_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_016_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_016_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_016_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_016_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_016_URL", resourceCulture);
            }
        }

        /// <summary>
        /// This getter adds no fallback text. Handling a key that has no entry is left to GetString
        /// and to the caller that receives its result.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_017 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_017", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_017_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_017_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_017_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_017_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_017_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_017_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_017_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_017_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_017_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_017_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Number 018 is the last of this prefix, and its six properties end the 108-entry block.
        /// The next prefix starts again at 001, because numbers count within a prefix, not across
        /// the class.
        /// </summary>
        public static string ALTERR_COORDINATEDVSSHANDLER_018 {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_018", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_018_ICON {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_018_ICON", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_018_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_018_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_018_SOL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_018_SOL", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_018_TS {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_018_TS", resourceCulture);
            }
        }

        public static string ALTERR_COORDINATEDVSSHANDLER_018_URL {
            get {
                return ResourceManager.GetString("ALTERR_COORDINATEDVSSHANDLER_018_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Second family: numbers 001 and 002, each with the same six suffixes as the previous
        /// prefix, twelve properties in all. These keys come after COORDINATEDVSSHANDLER because
        /// "CR" sorts after "CO" in ordinal order.
        /// </summary>
        public static string ALTERR_CRASHCONSISTENT_001 {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_001", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_001_URL", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_002 {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_002", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CRASHCONSISTENT_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_002_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Ends the twelve-entry block. A third number for this prefix would go here, before the
        /// CTRLMANAGER keys, to keep the ordinal order.
        /// </summary>
        public static string ALTERR_CRASHCONSISTENT_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_CRASHCONSISTENT_002_URL", resourceCulture);
            }
        }

        /// <summary>
        /// A narrower family: numbers 001 to 012 each have only a base key and a _SOL key, 24
        /// properties in all, with no _ICON, _SHOW, _TS or _URL variants. There is no member such
        /// as ALTERR_CTRLMANAGER_001_URL to read.
        /// </summary>
        public static string ALTERR_CTRLMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_001", resourceCulture);
            }
        }

        /// <summary>
        /// Each _SOL entry directly follows its base key, so the pairs alternate 001, 001_SOL, 002,
        /// 002_SOL and so on through 012.
        /// </summary>
        public static string ALTERR_CTRLMANAGER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_002 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_002", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_003 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_003", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_004 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_004", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_005 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_005", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_006 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_006", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_007 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_007", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_007_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_007_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_008 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_008", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_008_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_008_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_009 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_009", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_009_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_009_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// The two-digit numbers keep their leading zero here too, matching the width used by the
        /// larger family, so ordinal order still follows numeric order.
        /// </summary>
        public static string ALTERR_CTRLMANAGER_010 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_010", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_010_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_010_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_011 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_011", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_011_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_011_SOL", resourceCulture);
            }
        }

        public static string ALTERR_CTRLMANAGER_012 {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_012", resourceCulture);
            }
        }

        /// <summary>
        /// Closes the 24-entry CTRLMANAGER block with the twelfth pair.
        /// </summary>
        public static string ALTERR_CTRLMANAGER_012_SOL {
            get {
                return ResourceManager.GetString("ALTERR_CTRLMANAGER_012_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// The numbering of this prefix starts at 028 here, not 001, so the three digits identify
        /// an entry rather than count entries; lower numbers are not members of this class. The
        /// underscore inside DATA_FILTER belongs to the prefix, so splitting the key on underscores
        /// would not isolate the prefix.
        /// </summary>
        public static string ALTERR_DATA_FILTER_028 {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_028", resourceCulture);
            }
        }

        /// <summary>
        /// This prefix has four keys: base, _ICON, _SHOW and _SOL, without _TS or _URL. That is a
        /// third shape, besides the six-key families and the two-key CTRLMANAGER family.
        /// </summary>
        public static string ALTERR_DATA_FILTER_028_ICON {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_028_ICON", resourceCulture);
            }
        }

        public static string ALTERR_DATA_FILTER_028_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_028_SHOW", resourceCulture);
            }
        }

        /// <summary>
        /// Last member of the class. A key that sorts after DATA_FILTER would follow this one, and
        /// each new entry needs both a property here and a matching key in the resource data for
        /// the lookup to find it.
        /// </summary>
        public static string ALTERR_DATA_FILTER_028_SOL {
            get {
                return ResourceManager.GetString("ALTERR_DATA_FILTER_028_SOL", resourceCulture);
            }
        }
    }
}
