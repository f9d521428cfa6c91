/*
 * Converts backup location data between the stored configuration types and the brief DTOs in both
 * directions, and turns location probe results into connection and free-space statuses for
 * display. Pool mapping sends each location through a LocationType switch to a per-type builder,
 * maps the pool's subscribed virtual machines and, for immutable pools, uses optional VM summaries
 * to set immutability state. The reverse path runs a brief's LocationType through a second switch
 * to builders that create the typed domain object and its credential. Several DTO fields are
 * reused differently per location type, so each forward builder and its reverse builder must stay
 * paired field for field. Cloud usernames are derived from the password-held connection string in
 * both directions by one shared helper.
 */
#region U

using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers;
using Lannoto.Providers.Overrides;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Worker.Helpers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto;
using Newtonsoft.Json;
using Credential = Lannoto.Vmb.SharedContracts.Data.Config.Credential;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using NetworkBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.NetworkBackupLocation;
using S3BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.S3BackupLocation;
using ServerBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocation;
using BackupLocationPoolPriorityType = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPoolPriorityType;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using S3AccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.S3AccountCredential;
using ServerBackupLocationType = Lannoto.Vmb.SharedContracts.Data.Config.ServerBackupLocationType;

#endregion

namespace Lannoto.Services.Agent.Worker.Mappers
{
    /// <summary>
    /// Stateless static helpers: no method keeps fields or shared state, each builds new objects
    /// from its arguments, so the methods can be called in any order.
    /// </summary>
    public static class BackupLocationMapper
    {
        /// <summary>
        /// Maps a BackupLocationPool
        /// </summary>
        /// <param name="backupLocationPool"></param>
        public static BackupLocationPoolBrief MapBackupLocationPoolBrief(BackupLocationPool backupLocationPool, IEnumerable<VirtualMachineSummary> summaryVirtualMachines = null)
        {
            // Scalar pool fields are copied first. PriorityType travels as its int value and
            // MapBackupLocationPool casts it back to BackupLocationPoolPriorityType, so the enum
            // values must keep their numbers for a round trip to hold.
            BackupLocationPoolBrief backupLocationPoolBrief = new BackupLocationPoolBrief()
            {
                Id = backupLocationPool.ID,
                PoolLabel = backupLocationPool.PoolLabel,
                IsPrimary = backupLocationPool.IsPrimary,
                IsDefault = backupLocationPool.IsDefault,
                IsCMCManaged = backupLocationPool.IsCMCManaged,
                OffsiteServerId = backupLocationPool.OffsiteServerId,
                PriorityType = (int)backupLocationPool.PriorityType,
                SubscriberCount = backupLocationPool.SubscriberCount,
                BackupPriority = backupLocationPool.BackupPriority,
            };

            // Each location is mapped with the pool's IsPrimary flag but no IsDefault, so location
            // briefs built here have IsDefault null. Items are added to BackupLocations without
            // creating the list, so the brief type must supply it.
            foreach (BackupLocation backupLocation in backupLocationPool.BackupLocations)
            {
                backupLocationPoolBrief.BackupLocations.Add(MapBackupLocationBrief(backupLocation, backupLocationPool.IsPrimary));
            }

            // Subscribers are visited in name order, but the list is re-sorted after the loop, so
            // this ordering decides only the mapping order, not the order the caller sees.
            foreach (var vm in backupLocationPool.Subscribers.OrderBy(x => x.VirtualMachineName))
            {
                // Only the subscriber's own HostLabel is passed; the two trailing arguments are
                // null for this caller.
                var summaryVm = VirtualMachineSummaryMapper.MapVirtualMachine(
                    vm,
                    vm.HostLabel,
                    null,
                    null);

                // Immutability state is worked out only when summaries were passed, at least one
                // exists and the pool reports itself immutable; otherwise each VM brief keeps
                // whatever state the summary mapper gave it.
                if (summaryVirtualMachines != null && summaryVirtualMachines.Any() && backupLocationPool.IsImmutable())
                {
                    //summary virtual machines
                    var summaryVirtualMachine = summaryVirtualMachines.SingleOrDefault(c => c.VirtualMachineId == summaryVm.VirtualMachineId);

                    // SingleOrDefault throws InvalidOperationException if two summaries share a
                    // VirtualMachineId, so the summaries must hold at most one entry per machine.
                    // A machine with no summary, or a summary without an expiry date, is left
                    // untouched.
                    if (summaryVirtualMachine != null && summaryVirtualMachine.ImmutableExpiryDate.HasValue)
                    {
                        var immutableExpiryDate = summaryVirtualMachine.ImmutableExpiryDate;

                        //summary virtual machines
                        if (immutableExpiryDate.HasValue)
                        {
                            immutableExpiryDate = summaryVirtualMachine.ImmutableExpiryDate;

                            // Expiry is compared with the current UTC time: an expiry one day in
                            // the past gives HasExpired, one day ahead gives Immutable. An expiry
                            // exactly equal to now counts as not expired, since the test is
                            // strictly less-than.
                            var immutableExpired = immutableExpiryDate.HasValue && immutableExpiryDate.GetValueOrDefault() < DateTime.UtcNow;

                            summaryVm.ImmutableState = immutableExpired ? ImmutableState.HasExpired : ImmutableState.Immutable;

                            if (immutableExpired)
                            {
                                // Only the pool's first location brief is marked HasExpired. Once
                                // any subscriber has expired it stays marked; a later unexpired
                                // subscriber does not reset it.
                                backupLocationPoolBrief.BackupLocations[0].ImmutableState = ImmutableState.HasExpired;
                            }
                        }
                    }
                }
                // Every subscriber is added, whether or not its immutability was evaluated above.
                backupLocationPoolBrief.VirtualMachines.Add(summaryVm);
            }

            //Sort the Vm's
            backupLocationPoolBrief.VirtualMachines.Sort((x, y) => new NaturalSort().Compare(x.VirtualMachineName.ToLower(), y.VirtualMachineName.ToLower()));

            return backupLocationPoolBrief;
        }

        /// <summary>
        /// Maps a BackupLocationPool
        /// </summary>
        /// <param name="backupLocationPools"></param>
        public static IEnumerable<BackupLocationPoolBrief> MapBackupLocationPoolBriefs(IEnumerable<BackupLocationPool> backupLocationPools, IEnumerable<VirtualMachineSummary> summaryVirtualMachines)
        {
            // Every pool is given the same summary list. ToList runs the mapping at once, so the
            // caller receives a filled list rather than a deferred query over the pools.
            return backupLocationPools.Select(backupLocationPool => MapBackupLocationPoolBrief(backupLocationPool, summaryVirtualMachines)).ToList();
        }

        /// <summary>
        /// Maps a dto backup location to a BackupLocation
        /// </summary>
        /// <param name="backupLocationBrief"></param>
        public static BackupLocation MapBackupLocation(this BackupLocationBrief backupLocationBrief)
        {
            // Dispatch uses the brief's LocationType field alone, because the brief is one flat
            // shape whose fields each builder reads differently. An unlisted type yields a bare
            // BackupLocation with default fields instead of an exception.
            switch (backupLocationBrief.LocationType)
            {
                case LocationType.Network:
                    return MapToNetwork(backupLocationBrief);
                case LocationType.Server:
                    return MapToServer(backupLocationBrief);
                case LocationType.Local:
                    return MapToLocal(backupLocationBrief);
                case LocationType.Cloud:
                    return MapToCloud(backupLocationBrief);
                case LocationType.S3:
                    return MapToS3(backupLocationBrief);
                default:
                    return new BackupLocation();
            }
        }
        /// <summary>
        /// Maps a BackupLocation to a dto backup location
        /// </summary>
        /// <param name="backupLocations"></param>
        /// <param name="isPrimary"></param>
        /// <param name="isDefault"></param>
        public static IEnumerable<BackupLocationBrief> MapBackupLocationBriefs(IEnumerable<BackupLocation> backupLocations, bool? isPrimary = null, bool? isDefault = null)
        {
            // isPrimary and isDefault are applied to every location alike; left at their defaults,
            // both stay null on each brief.
            return backupLocations.Select(backupLocation => MapBackupLocationBrief(backupLocation, isPrimary, isDefault)).ToList();
        }

        public static IEnumerable<BackupLocation> MapBackupLocations(IEnumerable<BackupLocationBrief> backupLocationBriefs)
        {
            // The method group applies the MapBackupLocation extension to each brief, and ToList
            // evaluates it immediately.
            return backupLocationBriefs.Select(MapBackupLocation).ToList();
        }

        /// <summary>
        /// Reverse of the pool brief mapping. Only the pool's own fields and its locations are
        /// turned back into config objects; the brief's virtual machines are not read.
        /// </summary>
        public static BackupLocationPool MapBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            return new BackupLocationPool()
            {
                ID = backupLocationPool.Id,
                IsPrimary = backupLocationPool.IsPrimary,
                IsDefault = backupLocationPool.IsDefault,
                IsCMCManaged = backupLocationPool.IsCMCManaged,
                OffsiteServerId = backupLocationPool.OffsiteServerId,
                BackupLocations = backupLocationPool.BackupLocations.Select(MapBackupLocation).ToList(),
                PoolLabel = backupLocationPool.PoolLabel,
                PriorityType = (BackupLocationPoolPriorityType)backupLocationPool.PriorityType,
                SubscriberCount = backupLocationPool.SubscriberCount,
                BackupPriority = backupLocationPool.BackupPriority,
            };
        }

        /// <summary>
        /// Turns a probe result into a UI status: the switch sets ConnectionSuccess and a
        /// resource-string reason, then free space and, for server locations, host details are
        /// copied onto the same brief.
        /// </summary>
        public static BackupLocationStatusBrief MapStatus(BackupLocationStatus backupLocationStatus)
        {
            // ConnectionSuccess, reasons and space fields start at the DTO's defaults; each branch
            // below sets only the fields it needs.
            BackupLocationStatusBrief backupLocationStatusBrief = new BackupLocationStatusBrief();

            // Failure cases set ConnectionSuccess to false and pick a resource string from
            // UiExceptions; some also set a KbArticleUrl or ImmutableNotSupported. The two success
            // statuses share one branch.
            switch (backupLocationStatus.BackupLocationAvailablity)
            {
                case BackupLocationAvailablityStatus.FailedValidation:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_293;
                    break;
                case BackupLocationAvailablityStatus.FailedS3:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    // For FailedS3 the shown reason comes from the first inner exception after
                    // Flatten when the exception is an AggregateException, and from the exception
                    // itself otherwise. For example, an AggregateException wrapping one exception
                    // whose message is Access Denied gives S3 error: "Access Denied". With no
                    // exception at all, the same string as FailedValidation is used.
                    var s3Exception = backupLocationStatus.ServerException;
                    var innerExceptions = (s3Exception as AggregateException)?.Flatten().InnerExceptions;
                    // When the aggregate has no inner exceptions, FirstOrDefault yields null and
                    // the aggregate itself supplies the message.
                    Exception inner = (innerExceptions?.FirstOrDefault() ?? s3Exception);
                    backupLocationStatusBrief.ConnectionFailedReason = s3Exception == null ? UiExceptions.ALTERR_USERINTERFACESERVICE_293 : $"S3 error: \"{inner.Message}\"";
                    break;
                case BackupLocationAvailablityStatus.FailedUncPath:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_295;
                    break;
                case BackupLocationAvailablityStatus.BackupArchiveNotExist:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_296;
                    break;
                case BackupLocationAvailablityStatus.SharingFailed:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_297;
                    break;
                case BackupLocationAvailablityStatus.FailedUnableToAccessVhd:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_298;
                    break;
                case BackupLocationAvailablityStatus.FailedAzureInsufficientRights:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_500;
                    break;
                // This case and some others below add a KbArticleUrl beside the reason; cases
                // without one leave it at its default.
                case BackupLocationAvailablityStatus.FailedCloudLocationDoesNotExist:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_503;
                    backupLocationStatusBrief.KbArticleUrl = UiExceptions.ALTERR_USERINTERFACESERVICE_503_URL;
                    break;
                case BackupLocationAvailablityStatus.FailedAzureEndpointsNotResponding:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_506;
                    backupLocationStatusBrief.KbArticleUrl = UiExceptions.ALTERR_USERINTERFACESERVICE_506_URL;
                    break;
                case BackupLocationAvailablityStatus.FailedAzureHttpProxyServerMisconfigured:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_501;
                    break;
                case BackupLocationAvailablityStatus.FailedPublicDns:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_504;
                    backupLocationStatusBrief.KbArticleUrl = UiExceptions.ALTERR_USERINTERFACESERVICE_504_URL;
                    break;
                case BackupLocationAvailablityStatus.FailedChallengeResponseError:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_507;
                    backupLocationStatusBrief.KbArticleUrl = UiExceptions.ALTERR_USERINTERFACESERVICE_507_URL;
                    break;
                // FailedS3NotSupported, FailedLocationHasImmutableData and
                // FailedLocationDoesNotSupportImmutability set ImmutableNotSupported to false,
                // FailedAzureStorageAccountDoesNotExist sets it to true, and every other case
                // leaves its default.
                case BackupLocationAvailablityStatus.FailedS3NotSupported:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_546;
                    backupLocationStatusBrief.ImmutableNotSupported = false;
                    break;
                case BackupLocationAvailablityStatus.FailedLocationHasImmutableData:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_533;
                    backupLocationStatusBrief.ImmutableNotSupported = false;
                    break;
                case BackupLocationAvailablityStatus.FailedAzureStorageAccountDoesNotExist:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_502;
                    backupLocationStatusBrief.ImmutableNotSupported = true;
                    break;
                case BackupLocationAvailablityStatus.FailedVlanProxySettings:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_505;
                    backupLocationStatusBrief.KbArticleUrl = UiExceptions.ALTERR_USERINTERFACESERVICE_505_URL;
                    break;
                case BackupLocationAvailablityStatus.FailedMspWriteNotAllowed:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_508;
                    backupLocationStatusBrief.KbArticleUrl = UiExceptions.ALTERR_USERINTERFACESERVICE_508_URL;
                    break;
                case BackupLocationAvailablityStatus.FailedLocationDoesNotSupportImmutability:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_534;
                    backupLocationStatusBrief.ImmutableNotSupported = false;
                    break;
                // Statuses without a case, including ones added later, leave ConnectionSuccess at
                // its default and no failure reason. The status check reports a reachable location as Connected.
                case BackupLocationAvailablityStatus.Connected:
                case BackupLocationAvailablityStatus.Success:
                    backupLocationStatusBrief.ConnectionSuccess = true;
                    break;
                case BackupLocationAvailablityStatus.FailedServerCertificateNotValid:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_535;
                    break;
                case BackupLocationAvailablityStatus.FailedRootFolderHasInvalidFormat:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_536;
                    break;
                case BackupLocationAvailablityStatus.FailedCannotReadFromBackupLocation:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_537;
                    break;
                case BackupLocationAvailablityStatus.FailedCannotWriteToBackupLocation:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_538;
                    break;
                case BackupLocationAvailablityStatus.FailedIncompatibleDataStore:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_539;
                    break;
                // The object-lock statuses each map to their own resource string, with no KB link.
                case BackupLocationAvailablityStatus.FailedObjectLockConfigurationNotFound:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_540;
                    break;
                case BackupLocationAvailablityStatus.FailedObjectLockConfigurationAccessDenied:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_541;
                    break;
                case BackupLocationAvailablityStatus.FailedObjectLockUnknown:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_542;
                    break;
                case BackupLocationAvailablityStatus.FailedObjectLockEnabledPropertyIsNotSet:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_543;
                    break;
                case BackupLocationAvailablityStatus.FailedObjectLockNotEnabled:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_544;
                    break;
                case BackupLocationAvailablityStatus.FailedLocationDoesNotSupportADirectoryTarget:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_545;
                    backupLocationStatusBrief.KbArticleUrl = UiExceptions.ALTERR_USERINTERFACESERVICE_545_URL;
                    break;
            }

            // A null FreeSpace marks a failed space check: both sizes are reported as 0 and a
            // reason is set, while FreeSpaceCheckSuccess keeps its default. When FreeSpace is
            // present, TotalSpace is copied as it is, even if null.
            if (backupLocationStatus.FreeSpace != null)
            {
                backupLocationStatusBrief.FreeSpaceCheckSuccess = true;
                backupLocationStatusBrief.FreeSpace = backupLocationStatus.FreeSpace;
                backupLocationStatusBrief.TotalSpace = backupLocationStatus.TotalSpace;
            }
            else
            {
                backupLocationStatusBrief.FreeSpace = 0;
                backupLocationStatusBrief.TotalSpace = 0;
                backupLocationStatusBrief.FreeSpaceCheckFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_299;
            }

            // Only ServerLocationStatus carries host and replication data. HostType and
            // HostOperatingSystemType are sent as int values.
            if (backupLocationStatus is ServerLocationStatus)
            {
                ServerLocationStatus serverLocationStatus = backupLocationStatus as ServerLocationStatus;
                backupLocationStatusBrief.HostName = serverLocationStatus.HostName;
                backupLocationStatusBrief.HostAddress = serverLocationStatus.HostAddress;
                backupLocationStatusBrief.DisplayName = serverLocationStatus.DisplayName;
                backupLocationStatusBrief.HostType = (int) serverLocationStatus.HostType;
                backupLocationStatusBrief.HostOperatingSystemType = (int) serverLocationStatus.HostOperatingSystemType;
                backupLocationStatusBrief.ReplicationSupported = serverLocationStatus.ReplicationSupported;
                backupLocationStatusBrief.ReplicationDataConnectionEstablished = serverLocationStatus.ReplicationDataConnectionEstablished; 
            }

            // EndpointUrl is copied for every status type, after the server-specific fields.
            backupLocationStatusBrief.EndpointUrl = backupLocationStatus?.EndPointUrl;

            return backupLocationStatusBrief;
        }

        /// <summary>
        /// Replication variant. It fills host fields unconditionally, since its input is already a
        /// ServerLocationStatus, and its switch covers fewer statuses than the overload above. Any
        /// other status leaves ConnectionSuccess at its default with no reason.
        /// </summary>
        public static ReplicationBackupLocationStatusBrief MapStatus(ServerLocationStatus backupLocationStatus, List<ReplicationHost> hosts)
        {
            var dto = new ReplicationBackupLocationStatusBrief();

            switch (backupLocationStatus.BackupLocationAvailablity)
            {
                case BackupLocationAvailablityStatus.FailedValidation:
                    dto.ConnectionSuccess = false;
                    dto.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_293;
                    break;
                case BackupLocationAvailablityStatus.FailedS3:
                    dto.ConnectionSuccess = false;
                    // Unlike the other overload, the message comes from the top-level exception
                    // without unwrapping, and a missing exception selects string 294 instead of
                    // 293.
                    dto.ConnectionFailedReason = backupLocationStatus.ServerException == null ? UiExceptions.ALTERR_USERINTERFACESERVICE_294 : $"S3 error: \"{backupLocationStatus.ServerException?.Message}\"";
                    break;
                case BackupLocationAvailablityStatus.FailedUncPath:
                    dto.ConnectionSuccess = false;
                    dto.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_295;
                    break;
                case BackupLocationAvailablityStatus.BackupArchiveNotExist:
                    dto.ConnectionSuccess = false;
                    dto.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_296;
                    break;
                case BackupLocationAvailablityStatus.SharingFailed:
                    dto.ConnectionSuccess = false;
                    dto.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_297;
                    break;
                case BackupLocationAvailablityStatus.FailedUnableToAccessVhd:
                    dto.ConnectionSuccess = false;
                    dto.ConnectionFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_298;
                    break;
                case BackupLocationAvailablityStatus.Connected:
                case BackupLocationAvailablityStatus.Success:
                    dto.ConnectionSuccess = true;
                    break;
            }

            // Same free-space rule as the other overload: null free space means both sizes are 0
            // and a failure reason is set.
            if (backupLocationStatus.FreeSpace != null)
            {
                dto.FreeSpaceCheckSuccess = true;
                dto.FreeSpace = backupLocationStatus.FreeSpace;
                dto.TotalSpace = backupLocationStatus.TotalSpace;
            }
            else
            {
                dto.FreeSpace = 0;
                dto.TotalSpace = 0;
                dto.FreeSpaceCheckFailedReason = UiExceptions.ALTERR_USERINTERFACESERVICE_299;
            }

            // Host and replication fields are copied directly, with no type test needed.
            dto.HostName = backupLocationStatus.HostName;
            dto.HostAddress = backupLocationStatus.HostAddress;
            dto.DisplayName  = backupLocationStatus.DisplayName;
            dto.HostType = (int)backupLocationStatus.HostType;
            dto.HostOperatingSystemType = (int)backupLocationStatus.HostOperatingSystemType;
            dto.ReplicationSupported = backupLocationStatus.ReplicationSupported;
            dto.ReplicationDataConnectionEstablished = backupLocationStatus.ReplicationDataConnectionEstablished;

            // The caller's list reference is stored as it is, not copied.
            dto.ReplicationTargetHosts = hosts;

            return dto;
        }

        /// <summary>
        /// Dispatches one domain location by LocationType. The as cast depends on LocationType
        /// matching the object's runtime subclass. Unknown types give an empty brief.
        /// </summary>
        static BackupLocationBrief MapBackupLocationBrief(BackupLocation backupLocation, bool? isPrimary = null, bool? isDefault = null)
        {
            switch (backupLocation.LocationType)
            {
                case LocationType.Network:
                    return MapNetwork(backupLocation as NetworkBackupLocation, isPrimary, isDefault);
                case LocationType.Server:
                    return MapServer(backupLocation as ServerBackupLocation, isPrimary, isDefault);
                case LocationType.Local:
                    return MapLocal(backupLocation as LocalBackupLocation, isPrimary, isDefault);
                case LocationType.Cloud:
                    return MapCloud(backupLocation as CloudBackupLocation, isPrimary, isDefault);
                case LocationType.S3:
                    return MapS3(backupLocation as S3BackupLocation, isPrimary, isDefault);
                default:
                    return new BackupLocationBrief();
            }
        }

        /// <summary>
        /// Local locations are the only type whose ConnectedToHost is mapped from real data. A
        /// missing host becomes an empty HostBrief, so consumers of the brief do not meet null
        /// there.
        /// </summary>
        static BackupLocationBrief MapLocal(LocalBackupLocation localBackupLocation, bool? isPrimary = null,
            bool? isDefault = null)
        {
            // A null FreeSpace becomes 0, and a null credential or retention policy becomes an
            // empty string, so the brief never carries null for these fields.
            BackupLocationBrief dto = new BackupLocationBrief
            {
                Id = localBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(localBackupLocation),
                BackupLocationPoolId = localBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = localBackupLocation.Priority,
                LocationType = localBackupLocation.LocationType,
                VolumeSerialNumber = localBackupLocation.VolumeSerialNumber,
                VolumeName = localBackupLocation.VolumeName,
                DeviceId = localBackupLocation.DeviceId,
                Name = Utilities.FormatBackupLocationName(localBackupLocation),
                FileSystem = localBackupLocation.FileSystem,
                Directory = localBackupLocation.Directory,
                Size = localBackupLocation.Size,
                LastUsedDeviceId = localBackupLocation.LastUsedDeviceId,
                DriveTypeId = localBackupLocation.DriveTypeId,
                FreeSpace = localBackupLocation.FreeSpace.GetValueOrDefault(),
                CredentialId = localBackupLocation.SharedAsCredentials == null
                    ? string.Empty
                    : localBackupLocation.SharedAsCredentials.ID,
                RetentionPolicyId = localBackupLocation.RetentionPolicyId == null
                    ? string.Empty
                    : localBackupLocation.RetentionPolicyId,
                ConnectedToHost = localBackupLocation.ConnectedToHost != null ? HostMapper.Map(localBackupLocation.ConnectedToHost): new HostBrief(),

            };



            // Sharing details are filled only when the location has share credentials. The
            // credential is cast to UserAccountCredential for username and password, so a
            // credential of another type throws InvalidCastException here. SharingOptions is
            // written to without being created, so the brief must supply it.
            if (localBackupLocation.SharedAsCredentials != null)
            {
                dto.SharingOptions.ShareAsPath = localBackupLocation.SharedAsPath;
                dto.SharingOptions.Username = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Username;
                dto.SharingOptions.Password = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Password;
                dto.SharingOptions.Domain = localBackupLocation.SharedAsCredentials.Domain;
                // CreateNewUserAccount is inferred from the username alone: a name beginning with
                // the fixed prefix sets it to true. StartsWith with a string argument compares
                // culture-sensitively and is case-sensitive.
                dto.SharingOptions.CreateNewUserAccount = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Username.StartsWith("LannotoUser_");

                if (!string.IsNullOrEmpty(localBackupLocation.SharedAsPath) &&
                    !localBackupLocation.SharedAsPath.ToLower().Contains("localhost"))
                {
                    // extract the ip address from the shared as path
                    string hostAddress = localBackupLocation.SharedAsPath.TrimStart('\\').Split('\\')[0];
                    dto.SharingOptions.IpAddress = hostAddress;
                }
            }

            return dto;
        }

        /// <summary>
        /// Server credentials are spread into CredentialId, Username and Password, each empty when
        /// there is no credential, and ServerType is sent as its int value.
        /// </summary>
        static BackupLocationBrief MapServer(ServerBackupLocation serverBackupLocation, bool? isPrimary = null,
            bool? isDefault = null)
        {
            // Non-local types always get a HostBrief with an empty HostLabel, so the brief has a
            // host object whatever the location type.
            return new BackupLocationBrief
            {
                Id = serverBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(serverBackupLocation),
                Name = Utilities.FormatBackupLocationName(serverBackupLocation),
                BackupLocationPoolId = serverBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = serverBackupLocation.Priority,
                LocationType = serverBackupLocation.LocationType,
                CredentialId = serverBackupLocation.Credential == null
                    ? string.Empty
                    : serverBackupLocation.Credential.ID,
                Username = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.Username,
                Password = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.Password,
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerType = (int) serverBackupLocation.ServerType,
                ControlPort = serverBackupLocation.ControlPort,
                DataPort = serverBackupLocation.DataPort,
                ReplicationDataPort = serverBackupLocation.ReplicationDataPort,
                SeedingThreshold = serverBackupLocation.SeedingThreshold,
                RealmFolderPath = serverBackupLocation.RealmFolderPath,

                RetentionPolicyId = serverBackupLocation.RetentionPolicyId == null
                    ? string.Empty
                    : serverBackupLocation.RetentionPolicyId,
                ConnectedToHost = new HostBrief()
                {
                    HostLabel = string.Empty
                }
            };
        }

        /// <summary>
        /// Network locations also carry the credential's Domain, with the same empty-string rule
        /// for a missing credential; UncPath is copied directly.
        /// </summary>
        static BackupLocationBrief MapNetwork(NetworkBackupLocation networkBackupLocation, bool? isPrimary = null,
            bool? isDefault = null)
        {
            return new BackupLocationBrief
            {
                Id = networkBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(networkBackupLocation),
                Name = Utilities.FormatBackupLocationName(networkBackupLocation),
                BackupLocationPoolId = networkBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = networkBackupLocation.Priority,
                LocationType = networkBackupLocation.LocationType,
                CredentialId =
                    networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.ID,
                Domain = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.Domain,
                Username = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.Username,
                Password = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.Password,
                UncPath = networkBackupLocation.UncPath,

                RetentionPolicyId = networkBackupLocation.RetentionPolicyId == null
                    ? string.Empty
                    : networkBackupLocation.RetentionPolicyId,
                ConnectedToHost = new HostBrief()
                {
                    HostLabel = string.Empty
                }
            };
        }

        /// <summary>
        /// The display username is derived from the connection string held in the password by
        /// ComputeAzureUsername; the stored username serves only as its fallback.
        /// </summary>
        static BackupLocationBrief MapCloud(CloudBackupLocation cloudBackupLocation, bool? isPrimary = null,
            bool? isDefault = null)
        {
            var username =
                ComputeAzureUsername(
                    cloudBackupLocation.Credential == null
                        ? string.Empty
                        : cloudBackupLocation.Credential.Username,
                    cloudBackupLocation.Credential == null
                        ? string.Empty
                        : cloudBackupLocation.Credential.Password);

            // VolumeName carries the container name, and MapToCloud reads it back into
            // ContainerName. ImmutableState is Immutable for immutable locations and null
            // otherwise; MapBackupLocationPoolBrief may later change it to HasExpired.
            return new BackupLocationBrief
            {
                Id = cloudBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(cloudBackupLocation),
                Name = Utilities.FormatBackupLocationName(cloudBackupLocation),
                BackupLocationPoolId = cloudBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = cloudBackupLocation.Priority,
                LocationType = cloudBackupLocation.LocationType,
                CredentialId = cloudBackupLocation.Credential == null
                    ? string.Empty
                    : cloudBackupLocation.Credential.ID,
                Username = username,
                Password = cloudBackupLocation.Credential == null
                    ? string.Empty
                    : cloudBackupLocation.Credential.Password,
                CloudType = (int) cloudBackupLocation.CloudType,
                IsImmutable = cloudBackupLocation.IsImmutable,
                ImmutableRetentionDays = cloudBackupLocation.ImmutableRetentionDays,
                ImmutableState = cloudBackupLocation.IsImmutable ? ImmutableState.Immutable : (ImmutableState?)null,

                RetentionPolicyId = cloudBackupLocation.RetentionPolicyId == null
                    ? string.Empty
                    : cloudBackupLocation.RetentionPolicyId,
                ConnectedToHost = new HostBrief()
                {
                    HostLabel = string.Empty
                },
                VolumeName = cloudBackupLocation.ContainerName
            };
        }

        /// <summary>
        /// S3 reuses generic fields: Username holds the access key, Password the secret key,
        /// ServerType the S3Type, VolumeName the bucket and DeviceId the region. MapToS3 reads them
        /// back from the same fields, so both methods must change together.
        /// </summary>
        static BackupLocationBrief MapS3(S3BackupLocation s3BackupLocation, bool? isPrimary = null, bool? isDefault = null)
        {
            return new BackupLocationBrief
            {
                Id = s3BackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(s3BackupLocation),
                Name = Utilities.FormatBackupLocationName(s3BackupLocation),
                BackupLocationPoolId = s3BackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = s3BackupLocation.Priority,
                LocationType = s3BackupLocation.LocationType,
                CredentialId = s3BackupLocation.Credential == null
                    ? string.Empty
                    : s3BackupLocation.Credential.ID,
                Username = s3BackupLocation.Credential == null ? string.Empty : s3BackupLocation.Credential.AccessKey,
                Password = s3BackupLocation.Credential == null ? string.Empty : s3BackupLocation.Credential.SecretAccessKey,
                ServerType = (int)s3BackupLocation.S3Type,
                VolumeName = s3BackupLocation.BucketName,
                DeviceId = s3BackupLocation.Region,
                IsImmutable = s3BackupLocation.IsImmutable,
                ImmutableRetentionDays = s3BackupLocation.ImmutableRetentionDays,
                ImmutableState = s3BackupLocation.IsImmutable ? ImmutableState.Immutable : (ImmutableState?)null,

                RetentionPolicyId = s3BackupLocation.RetentionPolicyId == null
                    ? string.Empty
                    : s3BackupLocation.RetentionPolicyId,
                ConnectedToHost = new HostBrief()
                {
                    HostLabel = string.Empty
                },
            };
        }

        /// <summary>
        /// Builds the local domain location from the flat brief; fields not named here keep their
        /// defaults.
        /// </summary>
        static BackupLocation MapToLocal(BackupLocationBrief backupLocationBrief)
        {
            // ConnectedToHost becomes null when the brief has no host or its host Id is empty, so
            // the empty HostBrief that MapLocal makes for a missing host maps back to null.
            // Without SharingOptions the location gets an empty SharedAsPath and no credential;
            // with them a NetworkCredential is built from the brief's top-level CredentialId and
            // the sharing username, password and domain, each null part becoming an empty string.
            return new LocalBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                VolumeSerialNumber = backupLocationBrief.VolumeSerialNumber,
                VolumeName = backupLocationBrief.VolumeName,
                DeviceId = backupLocationBrief.DeviceId,
                Name = backupLocationBrief.Name,
                FileSystem = backupLocationBrief.FileSystem,
                Directory = backupLocationBrief.Directory,
                TransientOriginalDirectoryForRestore = backupLocationBrief.TransientOriginalDirectoryForRestore,
                Size = backupLocationBrief.Size,
                LastUsedDeviceId = backupLocationBrief.LastUsedDeviceId,
                FreeSpace = backupLocationBrief.FreeSpace,
                DriveTypeId = backupLocationBrief.DriveTypeId,
                ConnectedToHost = backupLocationBrief.ConnectedToHost != null ? (string.IsNullOrEmpty(backupLocationBrief.ConnectedToHost.Id) ? null:HostMapper.MapBackupLocationParentHost(backupLocationBrief.ConnectedToHost)) : null,


                SharedAsPath = backupLocationBrief.SharingOptions != null ? backupLocationBrief.SharingOptions.ShareAsPath : string.Empty,
                SharedAsCredentials = backupLocationBrief.SharingOptions != null ? new NetworkCredential(
                    backupLocationBrief.CredentialId ?? string.Empty,
                    backupLocationBrief.SharingOptions.Username ?? string.Empty,
                    backupLocationBrief.SharingOptions.Password ?? string.Empty,
                    backupLocationBrief.SharingOptions.Domain ?? string.Empty) : null
            };
        }

        /// <summary>
        /// A credential is always created, even when the brief had none; each missing part becomes
        /// an empty string. ServerType is cast back from its int value.
        /// </summary>
        static BackupLocation MapToServer(BackupLocationBrief backupLocationBrief)
        {
            var server = new ServerBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                Credential = new UserAccountCredential(
                    backupLocationBrief.CredentialId ?? string.Empty,
                    backupLocationBrief.Username ?? string.Empty,
                    backupLocationBrief.Password ?? string.Empty),
                ServerType = (ServerBackupLocationType)backupLocationBrief.ServerType,
                ControlPort = backupLocationBrief.ControlPort,
                DataPort = backupLocationBrief.DataPort,
                ReplicationDataPort = backupLocationBrief.ReplicationDataPort,
                SeedingThreshold = backupLocationBrief.SeedingThreshold,
                RealmFolderPath = backupLocationBrief.RealmFolderPath
            };

            // The address goes through SetServerAddress after construction rather than through the
            // initializer, so any processing of the string is done by ServerBackupLocation.
            server.SetServerAddress(backupLocationBrief.ServerAddress);

            return server;
        }

        /// <summary>
        /// A network credential is always created; a null Id, Username, Password or Domain becomes
        /// an empty string.
        /// </summary>
        static BackupLocation MapToNetwork(BackupLocationBrief backupLocationBrief)
        {
            return new NetworkBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                UncPath = backupLocationBrief.UncPath,
                Credential = new NetworkCredential(
                    backupLocationBrief.CredentialId ?? string.Empty,
                    backupLocationBrief.Username ?? string.Empty,
                    backupLocationBrief.Password ?? string.Empty,
                    backupLocationBrief.Domain ?? string.Empty)
            };
        }

        /// <summary>
        /// The username is derived again from the password, so an account name found in a
        /// connection string overrides whatever username the brief carries. If nothing can be
        /// derived, the brief's username is kept, and null becomes empty below.
        /// </summary>
        static BackupLocation MapToCloud(BackupLocationBrief backupLocationBrief)
        {
            var username =
                ComputeAzureUsername(backupLocationBrief.Username, backupLocationBrief.Password);

            // The CloudType int is cast back to the nested enum, and VolumeName supplies
            // ContainerName, matching MapCloud.
            return new CloudBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                Credential = new UserAccountCredential(
                    backupLocationBrief.CredentialId ?? string.Empty,
                    username ?? string.Empty,
                    backupLocationBrief.Password ?? string.Empty),
                CloudType = (CloudBackupLocation.CloudBackupLocationType)backupLocationBrief.CloudType,
                ContainerName = backupLocationBrief.VolumeName,
                IsImmutable = backupLocationBrief.IsImmutable,
                ImmutableRetentionDays = backupLocationBrief.ImmutableRetentionDays



            };
        }
        /// <summary>
        /// Inverse of MapS3: access key, secret key, S3 type, bucket and region come back from
        /// Username, Password, ServerType, VolumeName and DeviceId.
        /// </summary>
        static BackupLocation MapToS3(BackupLocationBrief backupLocationBrief)
        {
            return new S3BackupLocation
            {
                ID = backupLocationBrief.Id,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                Credential = new S3AccountCredential(
                    backupLocationBrief.CredentialId ?? string.Empty,
                    backupLocationBrief.Username ?? string.Empty,
                    backupLocationBrief.Password ?? string.Empty),
                S3Type = (S3BackupLocationType)backupLocationBrief.ServerType,
                BucketName = backupLocationBrief.VolumeName,
                Region = backupLocationBrief.DeviceId,
                IsImmutable = backupLocationBrief.IsImmutable,
                ImmutableRetentionDays = backupLocationBrief.ImmutableRetentionDays
            };
        }

        /// <summary>
        /// Returns an account name taken from an Azure storage connection string or SAS string held
        /// in the password, and fallBackUsername otherwise. Any exception in the outer parse is
        /// swallowed and leaves the fallback in place.
        /// </summary>
        static string ComputeAzureUsername(string fallBackUsername, string password)
        {
            string username = fallBackUsername;

            try
            {
                // A null or empty password returns fallBackUsername unchanged.
                if (!string.IsNullOrEmpty(password))
                {
                    // The search runs on a lowercased copy, but the substring is cut from the
                    // original password, so the account name keeps its case. For example,
                    // DefaultEndpointsProtocol=https;AccountName=Store1;AccountKey=k gives Store1.
                    var indexOfAccountNameString = password.ToLower().IndexOf("accountname=", StringComparison.Ordinal);

                    if (indexOfAccountNameString > -1)
                    {
                        var startIndex = indexOfAccountNameString + "accountname=".Length;
                        // If no semicolon follows the account name, IndexOf returns -1, Substring
                        // throws ArgumentOutOfRangeException and the outer catch keeps the
                        // fallback, so the AccountName part must end with a semicolon to be used.
                        var endindex = password.ToLower().IndexOf(";", startIndex, StringComparison.Ordinal);
                        username = password.Substring(startIndex, endindex - startIndex);
                    }
                    else
                    {
                        try
                        {
                            var words = password.ToLower().Split(';');
                            if (words.Length > 0)
                            {
                                var sasUrl = words[0].Split('=');
                                // A first item with no equals sign leaves the fallback username.
                                if (sasUrl.Length > 1)
                                {
                                    username = new Uri(sasUrl[1]).Host
                                        .Split('.')[0];
                                }
                            }

                        }
                        catch (Exception)
                        {
                            // If the text after the equals sign is not an absolute URI, the Uri
                            // constructor throws and this fixed label replaces the fallback.
                            username = "Azure Storage Account (SAS)";
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore exceptions
            }

            return username;
        }
    }
}
