/*
 * Converts cloud PhysicalServerOffsiteSettings into the local OffsiteServerLocationDetails,
 * copying address, both ports, username and password unchanged; null input yields null.
 * ToBackupSettings fills an existing offsite object field by field and falls back to stored
 * credentials. This method instead builds a fresh object and takes empty credentials as they come.
 */
using System.Diagnostics.CodeAnalysis;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using PBLocationDetails = Lannoto.PhysicalBackup.Contracts.Data.LocationDetails;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    /// <summary>
    /// This ToLocationDetails is chosen by its receiver type, PhysicalServerOffsiteSettings, so it
    /// does not clash with the backup-location ToLocationDetails in the same namespace.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class PhysicalServerOffsiteSettingsMapper
    {
        /// <summary>
        /// Converts from PhysicalServerOffsiteSettings class to OffsiteServerLocationDetails class
        /// </summary>
        /// <param name="physicalServerOffsiteSettings">PhysicalServerOffsiteSettings class</param>
        /// <returns>OffsiteServerLocationDetails class</returns>
        public static OffsiteServerLocationDetails ToLocationDetails(this PhysicalServerOffsiteSettings physicalServerOffsiteSettings)
        {
            if (physicalServerOffsiteSettings == null)
            {
                return null;
            }

            return new OffsiteServerLocationDetails()
            {
                ServerAddress = physicalServerOffsiteSettings.ServerAddress,
                ControlPort = physicalServerOffsiteSettings.ControlPort,
                Password = physicalServerOffsiteSettings.Password,
                TransmitPort = physicalServerOffsiteSettings.TransmitPort,
                Username = physicalServerOffsiteSettings.Username
            };
        }
    }
}
