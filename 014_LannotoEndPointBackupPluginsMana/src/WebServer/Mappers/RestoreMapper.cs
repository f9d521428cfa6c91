/*
 * Converts the API's restore request into agent RestoreDetails, taking version, key and realm from
 * the nested RestoreVersion and building both locations through LocationMapper.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api.Restore;
using Lannoto.Store.Contracts;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers
{
    public static class RestoreMapper
    {
        public static RestoreDetails ToRestoreDetails(this RestoreDetailsBrief restore)
        {
            if (restore == null)
            {
                return null;
            }
            // RestoreVersion and RestorableEndpointDetails are read without null checks, so both
            // must be set; a null BackupLocation or RestoreLocation gives null through
            // ToLocationDetails.
            return new RestoreDetails
            {
                RestoreType = restore.RestoreType,
                RestoreToZip = restore.RestoreToZip,
                EncryptionKey = restore.RestoreVersion.EncryptionKey,
                RestoreVersion = restore.RestoreVersion.Version,
                RealmId = restore.RestoreVersion.RealmId,
                BackupLocation = restore?.BackupLocation.ToLocationDetails(),
                EndpointToRestore = new EndPointMachineIdentifier(restore.RestorableEndpointDetails.EndpointId, restore.RestorableEndpointDetails.EntityId),
                RestoreLocation = restore?.RestoreLocation.ToLocationDetails(),
                FileIdsToRestore = restore.FileIdsToRestore
            };
        }
    }
}
