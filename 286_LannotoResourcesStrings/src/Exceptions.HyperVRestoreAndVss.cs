/*
 * Exposes localized strings as read-only static properties of the partial Exceptions class, one
 * property per resource key. Each getter passes its own key literal, together with the class's
 * shared ResourceManager and resourceCulture, to ResourceManager.GetString, so the text is looked
 * up at the moment of access rather than stored. The keys come in groups of six that share the
 * ALTERR_ prefix, a component name and a three-digit number: a base key plus _ICON, _SHOW, _SOL,
 * _TS and _URL variants. No getter keeps state of its own, so whatever resourceCulture holds when
 * a property is read decides which translation that read returns.
 */
namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        /// Returns the _URL variant for number 103 of the HYPERVGENERALUTILITIES keys. When
        /// resourceCulture is null, GetString uses the calling thread's CurrentUICulture, so two
        /// threads with different UI cultures can read different text from this same static
        /// property.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_103_URL {
            get {
                // Lookup walks from the requested culture to its parents and ends at the neutral
                // resources. With culture fr-CA, for example, GetString tries fr-CA, then fr, then
                // the neutral set, and returns null only when none of them holds this key.
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_103_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Base key of the 104 group. The five properties after it reuse the
        /// ALTERR_HYPERVGENERALUTILITIES_104 stem with one suffix each, and each suffix names a
        /// separate resource entry rather than a part of this one.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_104 {
            get {
                // The literal must match the resource name exactly. Renaming the property leaves
                // the literal untouched, and a mistyped literal still compiles but makes the
                // getter return null at run time. Lookup is case-sensitive unless IgnoreCase is
                // set on the manager.
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_104", resourceCulture);
            }
        }
        
        /// <summary>
        /// Returns whatever text the resources hold for the _ICON key. The getter does no parsing
        /// or validation, so any conversion of that text is left to the caller.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_104_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_104_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        /// Typed as string like every accessor here. If the stored value for this key is not a
        /// string, GetString throws InvalidOperationException instead of returning it.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_104_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_104_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// Fallback works per key. With culture de-DE, if the de resources translate the 104 base
        /// key but not this _SOL key, this getter returns the neutral text while the base getter
        /// returns German, so one group can mix languages.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_104_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_104_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// An entry that exists with an empty value returns the empty string. That differs from the
        /// null returned for a key that no culture holds, so a caller that tests only for null
        /// passes an empty string through.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_104_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_104_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// Nothing is cached in the property, and each read calls GetString again. After the first
        /// lookup in a culture, the ResourceManager keeps that culture's resource set, so repeated
        /// reads do not reload it.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_104_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_104_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Base key for number 105. The key is built from the prefix ALTERR_, the component
        /// HYPERVGENERALUTILITIES, an underscore and the zero-padded number, so 105 gives
        /// ALTERR_HYPERVGENERALUTILITIES_105, and a suffix such as _TS is appended after that.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_105 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_105", resourceCulture);
            }
        }
        
        /// <summary>
        /// The property has only a getter. Its text can be changed only by editing the resources,
        /// never by assignment from code.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_105_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_105_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_105_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_105_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// A culture whose resources lack this key is skipped without any error. The only sign of
        /// an untranslated _SOL entry is that a parent or neutral text comes back instead.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_105_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_105_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_105_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_105_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// The value is resolved when the property is read, not when the class loads. A change to
        /// the resources takes effect on the next read once the manager loads the changed set.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_105_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_105_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Number 106 closes the HYPERVGENERALUTILITIES entries. Its six keys follow the same
        /// suffix order as 104 and 105, and that order in the source has no effect on lookup.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_106 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_106", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_106_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_106_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_106_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_106_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// Removing this key from the resources would not break the build. The getter would simply
        /// start returning null, so callers must tolerate a null result for any suffix.
        /// </summary>
        public static string ALTERR_HYPERVGENERALUTILITIES_106_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_106_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_106_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_106_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVGENERALUTILITIES_106_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVGENERALUTILITIES_106_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Base key of the HYPERVOFFSITERESTORECONTROLLER 002 group. The component name is matched
        /// whole, so a key built with HYPERVRESTORECONTROLLER and the same number would not reach
        /// these entries.
        /// </summary>
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_002 {
            get {
                // If the manager can find no usable resource set even for the neutral culture,
                // GetString throws MissingManifestResourceException rather than returning null.
                // That failure therefore surfaces at the first property read.
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Group 003 of the offsite restore controller. Code that builds these keys from an integer
        /// must format it with three digits: 3 formatted with D3 gives 003, while an unpadded _3
        /// matches none of these literals.
        /// </summary>
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The culture argument is passed on every call, so GetString never relies on a culture
        /// remembered from an earlier read of this or any other accessor.
        /// </summary>
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVOFFSITERESTORECONTROLLER_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Base key for HYPERVRESTORECONTROLLER number 001. Because resourceCulture is read on each
        /// call rather than captured, changing that field between two reads of this property
        /// changes which translation the second read returns.
        /// </summary>
        public static string ALTERR_HYPERVRESTORECONTROLLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Number 004 of the restore controller. A caller that wants the whole group makes six
        /// independent reads, and if resourceCulture changes between those reads, nothing keeps
        /// them in one culture.
        /// </summary>
        public static string ALTERR_HYPERVRESTORECONTROLLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTORECONTROLLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTORECONTROLLER_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// First of six HYPERVRESTOREIMPORT groups, numbered 001 to 006 with no gaps, each carrying
        /// the same six keys. This component alone accounts for thirty-six accessors.
        /// </summary>
        public static string ALTERR_HYPERVRESTOREIMPORT_001 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Static access means callers read Exceptions.ALTERR_HYPERVRESTOREIMPORT_002 without
        /// creating an instance. Every reader shares the one ResourceManager, so its fallback and
        /// case rules apply alike to all of them.
        /// </summary>
        public static string ALTERR_HYPERVRESTOREIMPORT_002 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The suffixed keys of number 003 are looked up independently. A missing _ICON entry, for
        /// instance, yields null for that property without affecting the base text or the other
        /// four variants.
        /// </summary>
        public static string ALTERR_HYPERVRESTOREIMPORT_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Adding another import number means adding six resource entries and six accessors whose
        /// literals match them exactly. Without the entries, the accessors return null.
        /// </summary>
        public static string ALTERR_HYPERVRESTOREIMPORT_004 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Group 005 follows the same pattern. Its base key resolves through the same culture chain
        /// as every other, so a translation present only in the neutral set is what every culture
        /// sees.
        /// </summary>
        public static string ALTERR_HYPERVRESTOREIMPORT_005 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_005", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Last HYPERVRESTOREIMPORT group, number 006. Its six getters differ from the preceding
        /// groups only in the number inside their literals.
        /// </summary>
        public static string ALTERR_HYPERVRESTOREIMPORT_006 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_006", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVRESTOREIMPORT_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVRESTOREIMPORT_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// First of six HYPERVVSSCONTROLLERCOMMON groups, numbered 001 to 006. They add another
        /// thirty-six accessors that differ only in the key literal they pass.
        /// </summary>
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_001 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_001", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Number 002 of the VSS keys. Setting resourceCulture affects this getter and every other
        /// accessor of the class at once, because the field is static and shared.
        /// </summary>
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_002 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_002", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Group 003. Each read costs one dictionary-style lookup per culture tried, so in a tight
        /// loop a caller may hold the returned string in a local rather than reading the property
        /// again.
        /// </summary>
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_003 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_003", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Group 004. The property name and the literal are identical here as in every accessor,
        /// and keeping them identical is what lets a reader find the resource entry from the code
        /// by name.
        /// </summary>
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_004 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_004", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_004_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Group 005. A caller that formats this text with arguments gets whatever placeholders the
        /// resource holds, because the getter returns the raw stored string.
        /// </summary>
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_005 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_005", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_005_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_005_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_005_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_005_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_005_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Last VSS group, number 006. As with the groups above, its _URL, _TS and other variants
        /// may exist in fewer cultures than its base key, and each one falls back on its own.
        /// </summary>
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_006 {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_006", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_006_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_006_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_006_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_006_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_HYPERVVSSCONTROLLERCOMMON_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_HYPERVVSSCONTROLLERCOMMON_006_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The INSTANTBOOT_HYPERV keys put the component words in a different order from the groups
        /// above, so a key search on the ALTERR_HYPERV prefix would not match these four groups.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_001 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_001", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_001_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_001_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_001_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_001_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_001_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Group 002 of the instant boot keys. The number part is matched as text, so 002 here and
        /// 002 under HYPERVOFFSITERESTORECONTROLLER name unrelated resources.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_002 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_002", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_002_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_002_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_002_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_002_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_002_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Group 003. Like every base key, this one has no suffix, so a search for keys containing
        /// _003_ finds only its five variants and not this entry.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_003 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_003", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_003_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_003_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_003_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_003_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_003_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Last accessor group, number 004. Its keys, like every other key here, return null when
        /// no culture holds them, so a caller must check for null before using the text.
        /// </summary>
        public static string ALTERR_INSTANTBOOT_HYPERV_004 {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_004", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_004_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_004_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_004_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_004_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_INSTANTBOOT_HYPERV_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_INSTANTBOOT_HYPERV_004_URL", resourceCulture);
            }
        }
    }
}
