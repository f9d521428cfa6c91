/*
 * Checks a version against a half-open range, with the minimum included and the maximum excluded.
 * With a minimum of 7.0 and a maximum of 9.0, 8.2 passes and 9.0 fails.
 */
using System;

namespace Lannoto.Contracts.Interfaces.OptionSupport
{
    public static class IProxmoxControllerOptionsExtensions
    {
        public static bool IsPveVersionAllowed(this IProxmoxControllerOptions options, Version version)
        {
            return options.PveMinVersion <= version && version < options.PveMaxVersion;
        }
    }
}
