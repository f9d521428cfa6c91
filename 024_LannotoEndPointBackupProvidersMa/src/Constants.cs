using System;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    /// <summary>
    /// Lifetime of the SAS access policies that the manager issues to endpoints.
    /// </summary>
    internal static class Constants
    {
        public static readonly TimeSpan SasPolicyTime = TimeSpan.FromHours(24);
    }
}
