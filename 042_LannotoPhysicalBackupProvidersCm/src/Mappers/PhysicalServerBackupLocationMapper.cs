/*
 * Translates backup-location records between the cloud SDK type PhysicalServerBackupLocation and
 * the local LocationDetails contract, in both directions, as extension methods. The inbound method
 * carries directory, location type, network credentials, path, volume and both ports. The outbound
 * method carries only path, volume, directory and location type, so credentials and ports never
 * leave through this mapper. Null input gives null output in either direction.
 */
using System.Diagnostics.CodeAnalysis;
using Lannoto.PhysicalBackup.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using PBLocationDetails = Lannoto.PhysicalBackup.Contracts.Data.LocationDetails;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    /// <summary>
    /// Excluded from code-coverage measurement; because the class is internal, only this assembly
    /// can call these extensions.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class PhysicalServerBackupLocationMapper
    {
        /// <summary>
        /// Convert from Cloud PhysicalServerBackupLocation class to BLocationDetails class
        /// </summary>
        /// <param name="physicalServerBackupLocation">Cloud PhysicalServerBackupLocation class</param>
        /// <returns>BLocationDetails class</returns>
        public static PBLocationDetails ToLocationDetails(this PhysicalServerBackupLocation physicalServerBackupLocation)
        {
            if (physicalServerBackupLocation == null)
            {
                return null;
            }

            return new PBLocationDetails
            {
                Directory = physicalServerBackupLocation.Directory,
                LocationType = physicalServerBackupLocation.BackupLocationType.ToLocationType(),
                NetworkCredentials = new LoginCredentials()
                {
                    Username = physicalServerBackupLocation.Username,
                    Password = physicalServerBackupLocation.Password,
                    Domain = physicalServerBackupLocation.Domain
                },
                Path = physicalServerBackupLocation.Path,
                VolumeId = physicalServerBackupLocation.VolumeId,
                DataPort = physicalServerBackupLocation.TransmitPort,
                ControlPort = physicalServerBackupLocation.ControlPort
            };
        }

        /// <summary>
        /// Converts from BLocationDetails to Cloud PhysicalServerBackupLocation
        /// </summary>
        /// <param name="locationDetails">BLocationDetails class</param>
        /// <returns>Cloud PhysicalServerBackupLocation class</returns>
        public static PhysicalServerBackupLocation ToPhysicalServerBackupLocation(this PBLocationDetails locationDetails)
        {
            if (locationDetails == null)
            {
                return null;
            }

            // Credentials, DataPort and ControlPort are not copied, so a round trip through both
            // methods loses them.
            return new PhysicalServerBackupLocation()
            {
                Path = locationDetails.Path,
                VolumeId = locationDetails.VolumeId,
                Directory = locationDetails.Directory,
                BackupLocationType = locationDetails.LocationType.ToBackupLocationType()
            };
        }
    }
}
