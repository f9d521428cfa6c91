/*
 * Exposes text from a resource store as read-only static properties of the partial Exceptions
 * class, one property for each key in a numbered ALTERR_AGENTSERVICE series. Every getter passes a
 * string literal equal to its own property name, together with the shared resourceCulture value,
 * to ResourceManager.GetString and returns the result unchanged. ResourceManager and
 * resourceCulture are static members that all of these getters read, so each lookup uses whatever
 * culture resourceCulture holds at the moment of that read. Nothing is cached here: each property
 * access performs a new lookup, and no getter checks, converts or replaces the value it receives.
 */
namespace Lannoto.Resources.Strings {
    public partial class Exceptions {
        
        /// <summary>
        /// The string literal equals the property name, and that match is the only tie between this
        /// getter and its resource entry. The compiler does not compare the two, so renaming one
        /// side alone still builds but looks up a different key. For 207 this file declares the _TS
        /// and _URL variants, and the six-property groups begin at 208.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_207_TS {
            get {
                // resourceCulture is read on every call rather than captured once. If a different
                // culture is assigned to it between two reads of this property, the second read
                // looks up the same key under the new culture.
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_207_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like every member here, the value is typed as string. A caller that wants to open or
        /// validate the _URL text must convert it itself, for instance with Uri.TryCreate, because
        /// this getter returns it exactly as the lookup gave it.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_207_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_207_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Each number from 208 through 234 has six properties in the same order: the bare key,
        /// then _ICON, _SHOW, _SOL, _TS and _URL. All of them share the stem ALTERR_AGENTSERVICE_
        /// plus the number, and the bare key here is passed with no suffix.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_208 {
            get {
                // Each access is a fresh call. Reading this property ten times in a loop performs
                // ten GetString lookups, so code that uses the value repeatedly can keep it in a
                // local variable instead.
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_208", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _ICON entry comes back as text. Turning it into an image, a file name or anything
        /// else happens outside this class, because the getter performs no conversion.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_208_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_208_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        /// _SHOW is also a string. A caller that needs a yes/no answer must parse it itself, for
        /// example with bool.TryParse, and must decide what an unparsable value or a missing entry
        /// means.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_208_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_208_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_208_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_208_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _TS and _URL getters follow the same one-line pattern as the message key; only the
        /// suffix in the literal tells them apart.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_208_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_208_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_208_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_208_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// These members are static and get-only. They are read as
        /// Exceptions.ALTERR_AGENTSERVICE_209 without any instance, and assigning to one is a
        /// compile error, so the text can change only through the resource store or through
        /// resourceCulture.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_209 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_209", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_209_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_209_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_209_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_209_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// A typo in this literal, such as a dropped underscore, still compiles. The mismatch shows
        /// up only at run time, when the lookup is made with a key the store may not contain.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_209_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_209_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_209_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_209_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_209_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_209_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Reading ALTERR_AGENTSERVICE_210 and then ALTERR_AGENTSERVICE_210_SOL makes two
        /// independent lookups. If resourceCulture changes between them, the message and its _SOL
        /// text can come from different cultures.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_210 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_210", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_210_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_210_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_210_SHOW {
            get {
                // The key and the culture are evaluated as arguments on each read; no local copy
                // or static field stores the returned _SHOW text for later reads.
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_210_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_210_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_210_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_210_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_210_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_210_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_210_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// These getters write no state and take no lock. Concurrent reads each make their own
        /// GetString call with the resourceCulture value current at that moment.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_211 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_211", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_211_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_211_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_211_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_211_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_211_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_211_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_211_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_211_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_211_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_211_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// No try/catch surrounds the lookup. Any exception GetString raises for a 212 key reaches
        /// the caller of the property unchanged.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_212 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_212", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_212_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_212_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_212_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_212_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_212_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_212_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_212_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_212_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_212_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_212_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_213 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_213", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_213_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_213_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_213_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_213_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// Trace of a read of ALTERR_AGENTSERVICE_213_SOL: resourceCulture is evaluated,
        /// ResourceManager.GetString is called with the literal "ALTERR_AGENTSERVICE_213_SOL" and
        /// that value, and the result is returned. No step alters the text, so an empty entry stays
        /// empty.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_213_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_213_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_213_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_213_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_213_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_213_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Adding a key to this series takes two matching edits: a property whose literal carries
        /// the new name, and an entry under that exact name in the resource store. The getter by
        /// itself cannot supply text the store lacks.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_214 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_214", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_214_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_214_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_214_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_214_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_214_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_214_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_214_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_214_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_214_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_214_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The literal is passed with its casing exactly as written, and the getter does no
        /// normalization. Keep the upper-case stem and suffix identical to the name used in the
        /// resource store.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_215 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_215", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_215_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_215_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_215_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_215_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_215_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_215_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_215_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_215_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_215_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_215_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The error number exists only inside the text of each key, and no member here takes the
        /// number as a parameter. A caller holding 216 at run time therefore cannot reach these
        /// properties without a switch or a similar mapping.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_216 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_216", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_216_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_216_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_216_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_216_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_216_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_216_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_216_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_216_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_216_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_216_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_217 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_217", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_217_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_217_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_217_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_217_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_217_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_217_SOL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Composing a key gives the same string these literals hold. "ALTERR_AGENTSERVICE_" + 217
        /// + "_TS" yields "ALTERR_AGENTSERVICE_217_TS", which is the literal this getter passes.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_217_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_217_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_217_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_217_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Whatever GetString returns is handed straight back, whether that is text, an empty
        /// string or no value at all. Callers formatting the 218 message should be ready for each
        /// of those, since no default is substituted here.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_218 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_218", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_218_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_218_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_218_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_218_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_218_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_218_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_218_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_218_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_218_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_218_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_219 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_219", resourceCulture);
            }
        }
        
        /// <summary>
        /// Each property in a group is a separate static member with no shared backing field.
        /// Removing one, such as this _ICON getter, breaks only code that names it directly; the
        /// other five keep working.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_219_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_219_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_219_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_219_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_219_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_219_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_219_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_219_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_219_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_219_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Nothing in this class checks the series for gaps or duplicates. If two properties
        /// carried the same literal, both would simply return the same text.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_220 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_220", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_220_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_220_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_220_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_220_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_220_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_220_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_220_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_220_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_220_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_220_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Property order has no effect on behaviour, because each getter is bound only to its own
        /// literal. Reordering the groups, or the suffixes within 221, changes nothing at run time.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_221 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_221", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_221_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_221_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_221_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_221_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_221_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_221_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_221_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_221_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_221_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_221_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Values are fetched only on demand: nothing runs for the 222 keys until one of these
        /// properties is read. A missing or malformed entry is therefore noticed on first access
        /// rather than at start-up.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_222 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_222", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_222_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_222_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_222_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_222_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_222_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_222_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_222_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_222_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_222_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_222_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Culture example: with resourceCulture holding a French culture, a read of
        /// ALTERR_AGENTSERVICE_223 passes that culture to GetString. Assign another culture and the
        /// next read passes that one instead, since no earlier text is kept here.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_223 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_223", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_223_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_223_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_223_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_223_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_223_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_223_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_223_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_223_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_223_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_223_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_224 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_224", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_224_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_224_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_224_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_224_SHOW", resourceCulture);
            }
        }
        
        /// <summary>
        /// The _SOL, _TS and _URL keys for 224 are three separate lookups, so reading all three
        /// costs three GetString calls, each under the culture current at its own moment.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_224_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_224_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_224_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_224_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_224_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_224_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The return statement is the whole body, with no argument checking, logging or
        /// formatting. Any format placeholder inside the stored text therefore stays unresolved
        /// until a caller passes the value to string.Format.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_225 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_225", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_225_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_225_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_225_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_225_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_225_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_225_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_225_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_225_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_225_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_225_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Because each key is a compile-time literal, a text search for ALTERR_AGENTSERVICE_226
        /// finds this getter together with any code that looks the key up by string. That makes it
        /// a way to check usages before changing the key.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_226 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_226", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_226_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_226_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_226_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_226_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_226_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_226_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_226_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_226_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_226_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_226_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The variants of one number are not linked in code. ALTERR_AGENTSERVICE_227 and
        /// ALTERR_AGENTSERVICE_227_ICON are two unrelated lookups whose only relation is the shared
        /// stem in their literals.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_227 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_227", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_227_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_227_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_227_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_227_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_227_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_227_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_227_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_227_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_227_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_227_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// In the 228 group the bare key carries no suffix, which makes its name a prefix of the
        /// other five. A plain prefix search for it therefore matches the whole group.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_228 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_228", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_228_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_228_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_228_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_228_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_228_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_228_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_228_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_228_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_228_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_228_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// The lookup takes two inputs, key and culture. For 229 the key is fixed per property, so
        /// resourceCulture is the only input that can make the same getter return different text.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_229 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_229", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_229_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_229_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_229_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_229_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_229_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_229_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_229_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_229_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_229_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_229_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// With six getters per number, the range 208 through 234 accounts for 27 × 6 = 162
        /// properties. Adding two for 207 and three for 235 gives 167 in all, and every one has
        /// this same shape.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_230 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_230", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_230_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_230_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_230_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_230_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_230_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_230_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_230_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_230_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_230_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_230_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Being static, these properties belong to the type, not to any exception object. The text
        /// for 231 is the same for every caller under a given resourceCulture and store content.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_231 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_231", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_231_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_231_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_231_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_231_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_231_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_231_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_231_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_231_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_231_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_231_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_232 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_232", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_232_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_232_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_232_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_232_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_232_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_232_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_232_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_232_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// Like the message text, the _URL value is resolved per culture. Different cultures can
        /// map this key to different addresses whenever the store holds different entries for them.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_232_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_232_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// Nothing in the getter depends on the number: 233 appears only inside the name and the
        /// literal. Copying a group to add a new number means editing both of them in each of the
        /// six getters.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_233 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_233", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_233_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_233_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_233_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_233_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_233_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_233_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_233_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_233_TS", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_233_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_233_URL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_234 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_234", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_234_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_234_ICON", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_234_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_234_SHOW", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_234_SOL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_234_SOL", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_234_TS {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_234_TS", resourceCulture);
            }
        }
        
        /// <summary>
        /// This _URL getter closes the last group in this file that has all six variants, which is
        /// the one for 234.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_234_URL {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_234_URL", resourceCulture);
            }
        }
        
        /// <summary>
        /// For 235 the file declares the bare key, _ICON and _SHOW getters, each built exactly like
        /// the groups above.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_235 {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_235", resourceCulture);
            }
        }
        
        public static string ALTERR_AGENTSERVICE_235_ICON {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_235_ICON", resourceCulture);
            }
        }
        
        /// <summary>
        /// This is the last getter in the file. Like the rest, it returns the lookup result for its
        /// own literal under the current resourceCulture.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_235_SHOW {
            get {
                return ResourceManager.GetString("ALTERR_AGENTSERVICE_235_SHOW", resourceCulture);
            }
        }
    }
}
