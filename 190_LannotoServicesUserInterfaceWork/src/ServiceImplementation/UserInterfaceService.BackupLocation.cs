/*
 * Forwards backup-location requests from the user interface to the agent service: upserting
 * locations, sharing a fetched location, listing S3 regions and reading a server location's
 * status. Each method runs its agent calls inside ServiceExecute with the token from
 * Session.Instance and keeps the agent's own result in a captured local. It then checks two layers
 * in order: first the ServiceExecute result, then the captured agent result, and returns the first
 * one that is not Success. Data from successful calls is turned into brief DTOs by MappersHelper
 * before it goes back to the caller.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DriveSharing;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Base.Utilities;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation;

public partial class UserInterfaceService
{
    /// <summary>
    /// Validation and upsert share one proxy delegate, and validation runs first. A validation
    /// result that exists and is not Success is returned as it is, and nothing is written. A null
    /// validation result counts as passing.
    /// </summary>
    public ServiceReturn UpsertBackupLocations(List<BackupLocationBrief> backupLocations)
    {
        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            // ToList makes FixBackupLocationsPath run over the briefs here, before MappersHelper
            // maps them into agent BackupLocation objects.
            var pools = FixBackupLocationsPath(backupLocations).ToList();
            IEnumerable<BackupLocation> list = MappersHelper.MapBackupLocations(backupLocations);
            ServiceReturn constraintsResult = serviceProxy.ValidateUpsertLocationsConstraints(Session.Instance.SessionToken, list);
            if (constraintsResult != null && constraintsResult.ReturnResult != ServiceReturnResult.Success)
            {
                return constraintsResult;
            }

            // Only the upsert's status goes back through ServiceExecute to the caller; the updated
            // list from the out parameter is not passed on.
            return serviceProxy.ConfigUpsertBackupLocations(Session.Instance.SessionToken, list, out IEnumerable<BackupLocation> updatedBackupLocationList);
        });
        return serviceReturn;
    }

    /// <summary>
    /// Uses two separate ServiceExecute calls: the first fetches the location by id and the second
    /// shares it. A null or failed result at either step ends the method with no data.
    /// </summary>
    public ServiceReturn<ShareDetailsBrief> ShareLocation(string backupLocationId)
    {
        ServiceReturn backupLocationResponse = null;
        BackupLocation backupLocation = null;
        ServiceReturn<ShareDetails> shareResponse = null;
        LocalBackupLocation localLocation = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            backupLocationResponse = serviceProxy.ConfigGetBackupLocation(Session.Instance.SessionToken, backupLocationId, ref backupLocation);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<ShareDetailsBrief>(null, serviceReturn);
        }
        if (backupLocationResponse == null || backupLocationResponse.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<ShareDetailsBrief>(null, backupLocationResponse);
        }

        // Only the LocalBackupLocation form of the fetched location is handed to the share call;
        // any other subtype becomes null through the as cast.
        localLocation = backupLocation as LocalBackupLocation;

        serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            shareResponse = serviceProxy.ShareLocation(Session.Instance.SessionToken, localLocation, false, true);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<ShareDetailsBrief>(null, serviceReturn);
        }
        if (shareResponse == null || shareResponse.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<ShareDetailsBrief>(null, shareResponse);
        }

        // The mapped details are paired with shareResponse so that the agent's messages reach the
        // caller along with the data.
        return new ServiceReturn<ShareDetailsBrief>(MappersHelper.MapShareDetails(shareResponse.Data), shareResponse);
    }

    public ServiceReturn<List<string>> RetrieveS3BackupLocationRegions(S3BackupLocation.S3BackupLocationType s3BackupLocationType)
    {
        ServiceReturn s3RegionsResult = null;
        List<KeyValuePair<string, string>> regions = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            s3RegionsResult = serviceProxy.RetrieveS3Regions(Session.Instance.SessionToken, s3BackupLocationType, ref regions);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<List<string>>(null, serviceReturn);
        }
        if (s3RegionsResult.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<List<string>>(null, s3RegionsResult);
        }

        // Each region pair is flattened to "Key - Value"; for example, key "a" with value "b"
        // becomes "a - b". The order follows the agent's list.
        return new ServiceReturn<List<string>>(regions.Select(x => x.Key + " - " + x.Value).ToList(), s3RegionsResult);
    }

    public ServiceReturn<ServerLocationStatusBrief> RetrieveServerBackupLocationFreeSpace(ServerBackupLocationBrief serverBackupLocation, HostType? eHostType)
    {
        ServiceReturn<List<ReplicationHost>> replicationHostsResult = null;
        var serverLocation = MappersHelper.MapServerBackupLocations(serverBackupLocation);
        if (serverLocation != null)
        {
            // The flag is set on the mapped copy, not on the caller's brief. If the mapper returns
            // null, the flag is skipped and null is sent on.
            serverLocation.StoreCredentialInMemory = true;
        }
        ServerLocationStatus serverLocationStatus = null;

        ServiceReturn serviceReturn = ServiceExecute(delegate (IAgentService serviceProxy)
        {
            // HostType.Unknown is sent as null, so Unknown and a missing host type reach the agent
            // in the same way.
            replicationHostsResult = serviceProxy.GetServerReplicationHosts(Session.Instance.SessionToken, serverLocation, eHostType == HostType.Unknown ? null : eHostType, ref serverLocationStatus);
        });

        if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
        {
            return new ServiceReturn<ServerLocationStatusBrief>(null, serviceReturn);
        }

        // Only serverLocationStatus, filled through the ref argument, is mapped, together with the
        // caller's brief. The replication host list contributes only its status.
        return new ServiceReturn<ServerLocationStatusBrief>(MappersHelper.MapServerLocationStatusBrief(serverLocationStatus, serverBackupLocation), replicationHostsResult);
    }
}
