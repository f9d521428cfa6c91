/*
 * Looks up localized error texts from the AgentSvcLoc resources embedded in this assembly. Each
 * static property passes its own name as the key, together with the shared Culture, to one lazily
 * created ResourceManager and returns whatever GetString gives. The codes come in three runs: 093
 * to 103, 273 to 283 and 364 to 375.
 */
using System.Globalization;
using System.Resources;

namespace Lannoto.Common.Utils.Local
{
    /// <summary>
    /// The engine's error texts for its service operations, looked up by their error codes.
    /// </summary>
    public class AgentSvcLoc
    {
        /// <summary>
        /// Null until the first read of ResourceManager builds it. After that, every text property
        /// shares the same instance.
        /// </summary>
        private static ResourceManager resourceMan;

        /// <summary>
        /// The base name has to equal the embedded resource's namespace-qualified name, and
        /// AgentSvcLoc's assembly is the one searched. Renaming or moving the resource file without
        /// changing this string makes every lookup fail.
        /// </summary>
        public static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("Lannoto.Common.Utils.Local.AgentSvcLoc", typeof(AgentSvcLoc).Assembly));

        /// <summary>
        /// Null unless set, in which case GetString uses the current thread's UI culture. Because
        /// it is static, setting it changes the language for every caller at once.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// Each read calls GetString afresh, so a change to Culture shows on the next read. The key
        /// must match the property name exactly; for example, this property reads the entry keyed
        /// ALTERR_AGENTSERVICE_093.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_093 => ResourceManager.GetString("ALTERR_AGENTSERVICE_093", Culture);
        public static string ALTERR_AGENTSERVICE_094 => ResourceManager.GetString("ALTERR_AGENTSERVICE_094", Culture);
        public static string ALTERR_AGENTSERVICE_095 => ResourceManager.GetString("ALTERR_AGENTSERVICE_095", Culture);
        public static string ALTERR_AGENTSERVICE_096 => ResourceManager.GetString("ALTERR_AGENTSERVICE_096", Culture);
        public static string ALTERR_AGENTSERVICE_097 => ResourceManager.GetString("ALTERR_AGENTSERVICE_097", Culture);
        public static string ALTERR_AGENTSERVICE_098 => ResourceManager.GetString("ALTERR_AGENTSERVICE_098", Culture);
        public static string ALTERR_AGENTSERVICE_099 => ResourceManager.GetString("ALTERR_AGENTSERVICE_099", Culture);
        public static string ALTERR_AGENTSERVICE_100 => ResourceManager.GetString("ALTERR_AGENTSERVICE_100", Culture);
        public static string ALTERR_AGENTSERVICE_101 => ResourceManager.GetString("ALTERR_AGENTSERVICE_101", Culture);
        public static string ALTERR_AGENTSERVICE_102 => ResourceManager.GetString("ALTERR_AGENTSERVICE_102", Culture);
        public static string ALTERR_AGENTSERVICE_103 => ResourceManager.GetString("ALTERR_AGENTSERVICE_103", Culture);
        /// <summary>
        /// The second run of codes, 273 to 283, follows the same rule that the key equals the
        /// property name.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_273 => ResourceManager.GetString("ALTERR_AGENTSERVICE_273", Culture);
        public static string ALTERR_AGENTSERVICE_274 => ResourceManager.GetString("ALTERR_AGENTSERVICE_274", Culture);
        public static string ALTERR_AGENTSERVICE_275 => ResourceManager.GetString("ALTERR_AGENTSERVICE_275", Culture);
        public static string ALTERR_AGENTSERVICE_276 => ResourceManager.GetString("ALTERR_AGENTSERVICE_276", Culture);
        public static string ALTERR_AGENTSERVICE_277 => ResourceManager.GetString("ALTERR_AGENTSERVICE_277", Culture);
        public static string ALTERR_AGENTSERVICE_278 => ResourceManager.GetString("ALTERR_AGENTSERVICE_278", Culture);
        public static string ALTERR_AGENTSERVICE_279 => ResourceManager.GetString("ALTERR_AGENTSERVICE_279", Culture);
        public static string ALTERR_AGENTSERVICE_280 => ResourceManager.GetString("ALTERR_AGENTSERVICE_280", Culture);
        public static string ALTERR_AGENTSERVICE_281 => ResourceManager.GetString("ALTERR_AGENTSERVICE_281", Culture);
        public static string ALTERR_AGENTSERVICE_282 => ResourceManager.GetString("ALTERR_AGENTSERVICE_282", Culture);
        public static string ALTERR_AGENTSERVICE_283 => ResourceManager.GetString("ALTERR_AGENTSERVICE_283", Culture);
        /// <summary>
        /// The third run is 364 to 375. A new code needs both a resource entry and a property named
        /// exactly as its key.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_364 => ResourceManager.GetString("ALTERR_AGENTSERVICE_364", Culture);
        public static string ALTERR_AGENTSERVICE_365 => ResourceManager.GetString("ALTERR_AGENTSERVICE_365", Culture);
        public static string ALTERR_AGENTSERVICE_366 => ResourceManager.GetString("ALTERR_AGENTSERVICE_366", Culture);
        public static string ALTERR_AGENTSERVICE_367 => ResourceManager.GetString("ALTERR_AGENTSERVICE_367", Culture);
        public static string ALTERR_AGENTSERVICE_368 => ResourceManager.GetString("ALTERR_AGENTSERVICE_368", Culture);
        public static string ALTERR_AGENTSERVICE_369 => ResourceManager.GetString("ALTERR_AGENTSERVICE_369", Culture);
        public static string ALTERR_AGENTSERVICE_370 => ResourceManager.GetString("ALTERR_AGENTSERVICE_370", Culture);
        public static string ALTERR_AGENTSERVICE_371 => ResourceManager.GetString("ALTERR_AGENTSERVICE_371", Culture);
        public static string ALTERR_AGENTSERVICE_372 => ResourceManager.GetString("ALTERR_AGENTSERVICE_372", Culture);
        public static string ALTERR_AGENTSERVICE_373 => ResourceManager.GetString("ALTERR_AGENTSERVICE_373", Culture);
        public static string ALTERR_AGENTSERVICE_374 => ResourceManager.GetString("ALTERR_AGENTSERVICE_374", Culture);
        public static string ALTERR_AGENTSERVICE_375 => ResourceManager.GetString("ALTERR_AGENTSERVICE_375", Culture);
    }
}
