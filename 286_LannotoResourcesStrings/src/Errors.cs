/*
 * Reads the engine's configuration error texts by key from this assembly's embedded Errors
 * resources, through one shared ResourceManager in the culture set on Culture.
 */
using System.Globalization;
using System.Resources;

namespace Lannoto.Resources.Strings
{
    /// <summary>
    /// Error texts of the engine's configuration operations, looked up by their keys.
    /// </summary>
    public class Errors
    {
        private static ResourceManager resourceMan;

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("Lannoto.Resources.Strings.Errors", typeof(Errors).Assembly));

        /// <summary>
        /// When null, lookups use the current UI culture.
        /// </summary>
        public static CultureInfo Culture { get; set; }

        public static string AgentService_ConfigUpdateAutoConfiguration_Failed => ResourceManager.GetString("AgentService_ConfigUpdateAutoConfiguration_Failed", Culture);
        public static string AgentService_ValidateConfigChallenge_Failed => ResourceManager.GetString("AgentService_ValidateConfigChallenge_Failed", Culture);
    }
}
