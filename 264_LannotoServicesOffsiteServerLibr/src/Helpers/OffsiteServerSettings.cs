/*
 * Holds the configuration file name in a mutable public static field, so a change applies to the
 * whole process.
 */
using Lannoto.Services.OffsiteServer.Library.Controllers;

namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
    public static class OffsiteServerSettings
    {
        public static string ConfigurationFileName = "OffsiteServerConfiguration.json";
    }
}
