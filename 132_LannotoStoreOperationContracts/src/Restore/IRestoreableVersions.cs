/*
 * Contract that maps a restore details request for one backup location to the service's restore
 * details response.
 */
#region

using Lannoto.Store.Contracts.Locations;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

#endregion

namespace Lannoto.Store.Operation.Contracts.Restore
{
    public interface IRestoreableVersions
    {
        RestoreDetailsResponse GetRestoreDetails(BackupLocation backupLocation, RestoreDetailsRequest restoreDetailsRequest);        
    }
}
