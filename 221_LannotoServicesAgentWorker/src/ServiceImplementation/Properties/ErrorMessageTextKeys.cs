/*
 * Reads localised error texts from the assembly's embedded resource set named by this class's full
 * name. Each static property asks the shared ResourceManager for its key in Culture and returns
 * that text.
 */
using System.Globalization;
using System.Resources;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation.Properties
{
    /// <summary>
    /// The engine's error texts for its licensing operations, looked up by their error codes.
    /// </summary>
    public class ErrorMessageTextKeys
    {
        private static ResourceManager resourceMan;

        /// <summary>
        /// Created on first use and reused after that. Two threads arriving first at once may each
        /// build a manager, and the last one assigned stays.
        /// </summary>
        public static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("Lannoto.Services.Agent.Worker.ServiceImplementation.Properties.ErrorMessageTextKeys", typeof(ErrorMessageTextKeys).Assembly));

        /// <summary>
        /// When left null, GetString uses the current thread's UI culture. When set, it applies to
        /// every property here at once.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        /// <summary>
        /// GetString returns null when the key has no entry in the resources for the culture or its
        /// fallbacks, so a caller can get null text.
        /// </summary>
        public static string ALTERR_AGENTSERVICE_157 => ResourceManager.GetString("ALTERR_AGENTSERVICE_157", Culture);
        public static string ALTERR_AGENTSERVICE_158 => ResourceManager.GetString("ALTERR_AGENTSERVICE_158", Culture);
        public static string ALTERR_AGENTSERVICE_412 => ResourceManager.GetString("ALTERR_AGENTSERVICE_412", Culture);
        public static string ALTERR_AGENTSERVICE_425 => ResourceManager.GetString("ALTERR_AGENTSERVICE_425", Culture);
        public static string ALTERR_AGENTSERVICE_439 => ResourceManager.GetString("ALTERR_AGENTSERVICE_439", Culture);
        public static string ALTERR_AGENTSERVICE_440 => ResourceManager.GetString("ALTERR_AGENTSERVICE_440", Culture);
        public static string ALTERR_AGENTSERVICE_554 => ResourceManager.GetString("ALTERR_AGENTSERVICE_554", Culture);
        public static string ALTERR_AGENTSERVICE_581 => ResourceManager.GetString("ALTERR_AGENTSERVICE_581", Culture);
        public static string ALTERR_AGENTSERVICE_592 => ResourceManager.GetString("ALTERR_AGENTSERVICE_592", Culture);
        public static string ALTERR_AGENTSERVICE_600 => ResourceManager.GetString("ALTERR_AGENTSERVICE_600", Culture);
        /// <summary>
        /// Resource names are matched case-sensitively by default, so these mixed-case keys must be
        /// spelled exactly as in the resource file.
        /// </summary>
        public static string ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001 => ResourceManager.GetString("ALTERR_STUB_CANNOTVERIFYLICENSEKEY_001", Culture);
        public static string ALTERR_STUB_ClusterSupportRequired => ResourceManager.GetString("ALTERR_STUB_ClusterSupportRequired", Culture);
        public static string ALTERR_STUB_MaxActivations => ResourceManager.GetString("ALTERR_STUB_MaxActivations", Culture);
    }
}
