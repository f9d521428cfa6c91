/*
 * Exposes 141 entries of a string resource table as static read-only properties, one per key, each
 * returning the result of passing its own name and resourceCulture to the class's ResourceManager.
 * Keys form families made of a prefix and a three-digit number, and most numbers carry a base
 * entry plus _ICON, _SHOW, _SOL, _TS and _URL variants that a caller reads one property at a time.
 * Nothing is cached or shared between getters, so each read is an independent lookup that uses
 * whatever resourceCulture holds at that moment, and the properties can be read in any order.
 */
namespace Lannoto.Resources.Strings {
    
    
    public partial class Exceptions {

        /// <summary>
        /// The literal key equals the property name character for character, and the lookup depends
        /// only on that literal. Renaming the property leaves the lookup unchanged, while editing
        /// the literal makes the getter read a different entry. With no setter, callers cannot
        /// replace the value; it comes only from the resource data for the active culture.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTDBCONTEXT_001 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001", resourceCulture);
            }
        }

        /// <summary>
        /// Each suffix is part of the key itself, so the _ICON text is a separate entry stored
        /// beside the base entry rather than anything built from it at run time. Reading this
        /// property performs its own lookup and does not touch the base entry.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_ICON", resourceCulture);
            }
        }

        /// <summary>
        /// The value is handed back as a string like every other entry here; this getter parses
        /// nothing, so any conversion of the _SHOW text into another type is left to the caller.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_SHOW", resourceCulture);
            }
        }

        /// <summary>
        /// Same single-lookup pattern as the base entry, keyed with the _SOL suffix; callers that
        /// show several variants for one code pay one lookup per property read.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// The _TS entry is returned unchanged from the resource data, with no formatting or
        /// substitution applied in this getter.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Also a plain string: the getter does not parse or check the _URL text as an address, so
        /// any such handling belongs to the code that reads it.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTDBCONTEXT_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// The QUERYBUILDER family runs from 001 through 005, and each number has the full
        /// six-member set of base, _ICON, _SHOW, _SOL, _TS and _URL. As in the rest of the class,
        /// members are placed in ordinal order of their keys, so a new entry slots in where its key
        /// sorts.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 002 repeats the six-member pattern; the number inside the key is the only thing
        /// separating it from 001, so copying a getter and forgetting to change that digit would
        /// silently return the entries of the other code.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_002_URL", resourceCulture);
            }
        }

        /// <summary>
        /// For example, reading this property passes the exact key for code 003 and resourceCulture
        /// to GetString; if resourceCulture is changed between two reads, the two reads can return
        /// different text because no value is kept.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_003_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 004 follows the same layout, and all six of its keys differ only in their suffix
        /// after the shared code prefix.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_004_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 005 closes the QUERYBUILDER family; its _URL getter is the last member before the
        /// WHERESTATEMENT keys begin in sort order.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTQUERYBUILDER_005_URL", resourceCulture);
            }
        }

        /// <summary>
        /// The WHERESTATEMENT family is the least uniform in the class: 001 has seven members, 002
        /// has five, and 003 and 004 have the usual six, so code that expects one fixed suffix set
        /// per number does not fit here.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// This _URL1 key exists only for WHERESTATEMENT_001, in addition to its _URL entry. Code
        /// that builds keys from the standard suffix list would never reach it unless it also asks
        /// for this name explicitly.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_URL1 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_001_URL1", resourceCulture);
            }
        }

        /// <summary>
        /// Code 002 starts here with base, _ICON, _SHOW, _SOL and _TS only.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_SOL", resourceCulture);
            }
        }

        /// <summary>
        /// This is the last member for code 002; unlike 001, 003 and 004 there is no _URL getter
        /// for it, so a caller that reads every variant of a code must handle this number
        /// separately.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_002_TS", resourceCulture);
            }
        }

        /// <summary>
        /// Codes 003 and 004 return to the regular six-member set, each variant being its own
        /// lookup keyed by the full name.
        /// </summary>
        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_003_URL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGEMENTWHERESTATEMENT_004_URL", resourceCulture);
            }
        }

        /// <summary>
        /// The prefix of this family is spelled SQLITEMANAGMENTPROVIDER, not SQLITEMANAGEMENT as in
        /// the families above. Lookups match keys exactly, so any search, grouping or key
        /// construction by prefix must use this spelling, and it also decides the sort position: at
        /// the letter after SQLITEMANAG, E sorts before M, which is why these three codes follow
        /// the WHERESTATEMENT ones.
        /// </summary>
        public static string ALTERR_SQLITEMANAGMENTPROVIDER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_001", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 002 of the provider family keeps the full six-member set, keyed with the same
        /// prefix spelling as 001.
        /// </summary>
        public static string ALTERR_SQLITEMANAGMENTPROVIDER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_002", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_002_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 003 ends the provider family; its six keys follow the same suffix order as every
        /// complete set in the class.
        /// </summary>
        public static string ALTERR_SQLITEMANAGMENTPROVIDER_003 {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_003", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SQLITEMANAGMENTPROVIDER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SQLITEMANAGMENTPROVIDER_003_URL", resourceCulture);
            }
        }

        /// <summary>
        /// This code has only two members, the base entry and _SHOW, so its icon, solution,
        /// timestamp-style or link variants cannot be read through this class.
        /// </summary>
        public static string ALTERR_STALEVMSRETENTIONMANAGER_001 {
            get {
                return ResourceManager.GetString("ALTERR_STALEVMSRETENTIONMANAGER_001", resourceCulture);
            }
        }

        /// <summary>
        /// Like the other _SHOW getters, it returns the text unchanged and leaves any meaning of
        /// the value to the caller.
        /// </summary>
        public static string ALTERR_STALEVMSRETENTIONMANAGER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_STALEVMSRETENTIONMANAGER_001_SHOW", resourceCulture);
            }
        }

        /// <summary>
        /// The STREAM family covers numbers 001 through 004, each with the complete six-member set,
        /// placed between the STALEVMS keys and the SUBAGENTINSTALLER keys by ordinal order.
        /// </summary>
        public static string ALTERR_STREAM_001 {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_001", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 002 reads its entries with the same per-call lookup; nothing here depends on
        /// whether code 001 was read first.
        /// </summary>
        public static string ALTERR_STREAM_002 {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_002", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_002_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 003 keeps the same six suffixes, each resolved independently against
        /// resourceCulture.
        /// </summary>
        public static string ALTERR_STREAM_003 {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_003", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_003_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 004 is the last STREAM number; its _URL getter is followed directly by the
        /// SUBAGENTINSTALLER family.
        /// </summary>
        public static string ALTERR_STREAM_004 {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_004", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_STREAM_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_STREAM_004_URL", resourceCulture);
            }
        }

        /// <summary>
        /// The SUBAGENTINSTALLER family has numbers 001 through 006 with full six-member sets, plus
        /// a 007 entry that stands alone at the end of the class.
        /// </summary>
        public static string ALTERR_SUBAGENTINSTALLER_001 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_001", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_001_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_001_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_001_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_001_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_001_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_001_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_001_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_001_TS", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_001_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_001_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 002 follows the usual layout; because the key literal is duplicated by hand in each
        /// getter, a mismatch between the property name and its literal would go unnoticed by the
        /// compiler.
        /// </summary>
        public static string ALTERR_SUBAGENTINSTALLER_002 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_002", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_002_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_002_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_002_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_002_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_002_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_002_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_002_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_002_TS", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_002_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_002_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 003 has the complete set of variants, each one a separate resource entry.
        /// </summary>
        public static string ALTERR_SUBAGENTINSTALLER_003 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_003", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_003_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_003_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_003_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_003_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_003_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_003_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_003_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_003_TS", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_003_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_003_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 004 repeats the pattern without any difference in how its values are fetched.
        /// </summary>
        public static string ALTERR_SUBAGENTINSTALLER_004 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_004", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_004_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_004_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_004_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_004_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_004_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_004_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_004_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_004_TS", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_004_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_004_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 005 keeps the six suffixes in the same ordinal order as the other complete sets.
        /// </summary>
        public static string ALTERR_SUBAGENTINSTALLER_005 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_005", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_005_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_005_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_005_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_005_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_005_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_005_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_005_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_005_TS", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_005_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_005_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 006 is the last SUBAGENTINSTALLER number with a complete set of variants.
        /// </summary>
        public static string ALTERR_SUBAGENTINSTALLER_006 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_006", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_006_ICON {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_006_ICON", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_006_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_006_SHOW", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_006_SOL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_006_SOL", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_006_TS {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_006_TS", resourceCulture);
            }
        }

        public static string ALTERR_SUBAGENTINSTALLER_006_URL {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_006_URL", resourceCulture);
            }
        }

        /// <summary>
        /// Code 007 has only its base getter, with no _ICON, _SHOW, _SOL, _TS or _URL members, so a
        /// caller that reads the usual variants for every code has to treat this one as text alone.
        /// </summary>
        public static string ALTERR_SUBAGENTINSTALLER_007 {
            get {
                return ResourceManager.GetString("ALTERR_SUBAGENTINSTALLER_007", resourceCulture);
            }
        }
    }
}
