/*
 * Converts backup location data between the shared configuration types (pools, locations and their
 * availability status) and the flat brief objects used by the user interface service. Pools are
 * mapped to briefs along with their locations and subscribed virtual machines, and each subscribed
 * VM can be marked Retained or Expired from a separate list of summaries. Single locations go
 * through a dispatcher that switches on LocationType to one type-specific mapper in each
 * direction. Several brief fields serve different meanings per location type, so a brief should be
 * turned back into a location only by the matching reverse mapper. Status mapping turns an
 * availability code into a success flag, a localized failure reason and, for some codes, a
 * help-article link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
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
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    /// <summary>
    /// Stateless static mappers, so every method can be called from any thread. Paired methods (for
    /// example MapLocal and MapToLocal) must agree on which brief field holds which value, or a
    /// round trip through the UI loses data.
    /// </summary>
    public static class BackupLocationMapper
    {
        #region Main mappers
        /// <summary>
        /// Builds a pool brief by copying the pool's header fields, mapping each of its locations
        /// with the pool's primary flag, and mapping each subscriber. When summaries are given and
        /// the pool is immutable, it also fills in immutable state. summaryVirtualMachines is
        /// optional; with null or an empty sequence, no immutable state is set on the VMs and the
        /// location states keep what MapCloud or MapS3 gave them.
        /// </summary>
        public static BackupLocationPoolBrief MapBackupLocationPoolBrief(BackupLocationPool backupLocationPool, IEnumerable<VirtualMachineSummary> summaryVirtualMachines = null)
        {
            // PriorityType is stored as its int value. MapBackupLocationPool casts it back, so the
            // numeric values of BackupLocationPoolPriorityType must stay stable.
            var result = new BackupLocationPoolBrief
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

            foreach (var bl in backupLocationPool.BackupLocations)
            {
                // Only isPrimary is passed, so IsDefault on these location briefs stays null even
                // when the pool itself is the default.
                result.BackupLocations.Add(MapBackupLocationBrief(bl, isPrimary: backupLocationPool.IsPrimary));
            }

            foreach (var vm in backupLocationPool.Subscribers.OrderBy(x => x.VirtualMachineName))
            {
                // The host label comes from each subscriber's own HostLabel; the two null
                // arguments are passed unchanged to VirtualMachineSummaryMapper.MapVirtualMachine.
                var vmResult = VirtualMachineSummaryMapper.MapVirtualMachine(vm, vm.HostLabel, null, null);

                // All three conditions must hold before any summary is read. If the pool is not
                // immutable, the VMs keep whatever ImmutableState MapVirtualMachine gave them.
                if (summaryVirtualMachines != null && summaryVirtualMachines.Any() && backupLocationPool.IsImmutable())
                {
                    // SingleOrDefault throws InvalidOperationException if two summaries share the
                    // same VirtualMachineId, so the summary list must hold at most one entry per
                    // VM. A VM with no matching summary is left unchanged.
                    var sumVm = summaryVirtualMachines.SingleOrDefault(c => c.VirtualMachineId == vmResult.VirtualMachineId);
                    if (sumVm != null && sumVm.ImmutableExpiryDate != null)
                    {
                        // The expiry is compared with the current UTC time, so ImmutableExpiryDate
                        // is expected in UTC. An expiry one hour before now gives Expired; an
                        // expiry one hour ahead gives Retained. A summary with a null expiry
                        // leaves the VM's state unset.
                        var expired = sumVm.ImmutableExpiryDate < DateTime.UtcNow;
                        vmResult.ImmutableState = expired ? ImmutableState.Expired : ImmutableState.Retained;
                        if (expired)
                        {
                            // One expired subscriber is enough to mark the pool's first location
                            // brief as Expired. This indexes position 0, so the pool needs at
                            // least one location whenever an expired subscriber is found. Other
                            // locations in the pool keep the Retained state that MapCloud or MapS3
                            // gave them.
                            result.BackupLocations[0].ImmutableState = ImmutableState.Expired;
                        }
                    }
                }

                result.VirtualMachines.Add(vmResult);
            }

            // Both names are lower-cased before Helpers.NaturalSort compares them, so names that
            // differ only in case compare as equal. A VirtualMachineName of null would throw here.
            result.VirtualMachines.Sort((x, y) => new Helpers.NaturalSort().Compare(x.VirtualMachineName.ToLower(), y.VirtualMachineName.ToLower()));

            return result;
        }

        /// <summary>
        /// Every pool is checked against the same summary list. ToList runs the mapping at once, so
        /// the results do not depend on later changes to the inputs.
        /// </summary>
        public static IEnumerable<BackupLocationPoolBrief> MapBackupLocationPoolBriefs(IEnumerable<BackupLocationPool> backupLocationPools, IEnumerable<VirtualMachineSummary> summaryVirtualMachines)
        {
            return backupLocationPools.Select(backupLocationPool => MapBackupLocationPoolBrief(backupLocationPool, summaryVirtualMachines)).ToList();
        }

        /// <summary>
        /// Turns a UI brief back into the matching concrete location type. Each type has its own
        /// reverse mapper, which reads the brief fields that its forward mapper filled in.
        /// </summary>
        public static BackupLocation MapBackupLocation(BackupLocationBrief backupLocationBrief)
        {
            // The brief carries the location type as an int. The cast never throws; a value
            // outside the enum simply matches no case.
            switch ((LocationType) backupLocationBrief.LocationType)
            {
                    case LocationType.Network:
                        return MapToNetwork(backupLocationBrief);
                    case LocationType.Server:
                        return MapToServer(backupLocationBrief);
                    case LocationType.Local:
                        return MapToLocal(backupLocationBrief);
                    case LocationType.Cloud:
                        return MapToCloud(backupLocationBrief);
                    case LocationType.Aws:
                        return MapToS3(backupLocationBrief);
            }
            // An unknown type code gives a plain BackupLocation with only default values, not an
            // exception, so callers receive an object with no type-specific data.
            return new BackupLocation();
        }

        /// <summary>
        /// isPrimary and isDefault are copied as given to every brief in the sequence; null leaves
        /// both flags unset.
        /// </summary>
        public static IEnumerable<BackupLocationBrief> MapBackupLocationBriefs(IEnumerable<BackupLocation> backupLocations, bool? isPrimary = null, bool? isDefault = null)
        {
            return backupLocations.Select(backupLocation => MapBackupLocationBrief(backupLocation, isPrimary, isDefault)).ToList();
        }

        /// <summary>
        /// Each brief is sent through MapBackupLocation, so an unrecognised type code gives a plain
        /// BackupLocation instead of stopping the batch.
        /// </summary>
        public static IEnumerable<BackupLocation> MapBackupLocations(IEnumerable<BackupLocationBrief> backupLocationBriefs)
        {
            return backupLocationBriefs.Select(MapBackupLocation).ToList();
        }

        public static BackupLocationPool MapBackupLocationPool(BackupLocationPoolBrief backupLocationPool)
        {
            // Reverse of MapBackupLocationPoolBrief for the pool header and its locations.
            // Subscribers and VM immutable state are not rebuilt, and the int PriorityType is cast
            // back without range checking.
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
                BackupPriority = backupLocationPool.BackupPriority
            };
        }

        /// <summary>
        /// Turns a raw availability result into a UI status brief. The code decides
        /// ConnectionSuccess and a localized reason, and separately the free space values are
        /// copied, or zeroed with a reason. Host details are added only when the status is a
        /// ServerLocationStatus.
        /// </summary>
        public static BackupLocationStatusBrief MapStatus(BackupLocationStatus backupLocationStatus)
        {
            var backupLocationStatusBrief = new BackupLocationStatusBrief();

            // Any availability value without a case here leaves ConnectionSuccess,
            // ConnectionFailedReason and KbArticleUrl at the values a new brief starts with.
            switch (backupLocationStatus.BackupLocationAvailablity)
            {
                case BackupLocationAvailablityStatus.AccessDenied:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    // Each failure case sets ConnectionSuccess to false and looks up its reason
                    // text in the UiExceptions resources by key, so adding a new status needs both
                    // a case here and a matching resource entry.
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_293");
                    break;
                case BackupLocationAvailablityStatus.BackupLocationNotFound:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_294");
                    break;
                case BackupLocationAvailablityStatus.InvalidUnc:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_295");
                    break;
                case BackupLocationAvailablityStatus.DriveNotReady:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_296");
                    break;
                case BackupLocationAvailablityStatus.InvalidCredentials:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_297");
                    break;
                case BackupLocationAvailablityStatus.InstanceLocationNotLocalDrive:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_298");
                    break;
                case BackupLocationAvailablityStatus.NetworkTimeout:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_500");
                    break;
                case BackupLocationAvailablityStatus.FileIOException:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_503");
                    // Some cases also look up a help-article link, using the same key with an _URL
                    // suffix. Cases without this step leave KbArticleUrl unset.
                    backupLocationStatusBrief.KbArticleUrl = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_503_URL");
                    break;
                case BackupLocationAvailablityStatus.LazyIOFileNotFound:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_506");
                    backupLocationStatusBrief.KbArticleUrl = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_506_URL");
                    break;
                case BackupLocationAvailablityStatus.SystemIOException:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_501");
                    break;
                case BackupLocationAvailablityStatus.DirectoryRequired:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_504");
                    backupLocationStatusBrief.KbArticleUrl = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_504_URL");
                    break;
                case BackupLocationAvailablityStatus.CannotAccessNetworkSerer:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_507");
                    backupLocationStatusBrief.KbArticleUrl = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_507_URL");
                    break;
                // The three immutability-related cases set ImmutableNotSupported explicitly, and
                // every other case leaves it at its initial value.
                case BackupLocationAvailablityStatus.CloudNotSupportingImmutability:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_533");
                    backupLocationStatusBrief.ImmutableNotSupported = false;
                    break;
                case BackupLocationAvailablityStatus.ImmutableExpirationExceedsSupportedTimeLimit:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_502");
                    backupLocationStatusBrief.ImmutableNotSupported = true;
                    break;
                case BackupLocationAvailablityStatus.FileSharingNotSupported:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_505");
                    backupLocationStatusBrief.KbArticleUrl = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_505_URL");
                    break;
                case BackupLocationAvailablityStatus.S3FileSystemDisallowed:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_508");
                    backupLocationStatusBrief.KbArticleUrl = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_508_URL");
                    break;
                case BackupLocationAvailablityStatus.CloudServerExceedsSupportedTimeLimit:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_534");
                    backupLocationStatusBrief.ImmutableNotSupported = false;
                    break;
                case BackupLocationAvailablityStatus.CloudPasswordWrongType:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_535");
                    break;
                case BackupLocationAvailablityStatus.AzureSASExpired:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_536");
                    break;
                case BackupLocationAvailablityStatus.S3ImmutableLazyRepoNotSupported:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_537");
                    break;
                case BackupLocationAvailablityStatus.UnpairedAgentExclusiveRestoreHost:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_538");
                    break;
                case BackupLocationAvailablityStatus.UnpairedAgentBackupLocation:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_539");
                    break;
                case BackupLocationAvailablityStatus.ServerVersionNotSupported:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_540");
                    break;
                case BackupLocationAvailablityStatus.IsSoftDeleting:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_541");
                    break;
                case BackupLocationAvailablityStatus.FileShareRestoreNotSupported:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_542");
                    break;

                // Online is the only case that reports success, and it sets no reason text.
                case BackupLocationAvailablityStatus.Online:
                    backupLocationStatusBrief.ConnectionSuccess = true;
                    break;
            }

            // Free space is handled apart from connectivity, so a location can fail to connect and
            // still report its space, or connect and report no space.
            if (backupLocationStatus.FreeSpace.HasValue)
            {
                backupLocationStatusBrief.FreeSpaceCheckSuccess = true;
                backupLocationStatusBrief.FreeSpace = backupLocationStatus.FreeSpace;
                backupLocationStatusBrief.TotalSpace = backupLocationStatus.TotalSpace;
            }
            else
            {
                // When the free space is unknown, both sizes are set to 0 and a reason is added.
                // TotalSpace is dropped here even if the source had a value for it, and
                // FreeSpaceCheckSuccess stays at its initial value.
                backupLocationStatusBrief.FreeSpace = 0;
                backupLocationStatusBrief.TotalSpace = 0;
                backupLocationStatusBrief.FreeSpaceCheckFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_299");
            }


            // Server-backed statuses carry host identity and replication details. Their enum
            // values are stored as ints for the UI, and other status types leave these fields
            // empty.
            if (backupLocationStatus is ServerLocationStatus)
            {
                var serverLocationStatus = backupLocationStatus as ServerLocationStatus;
                backupLocationStatusBrief.HostName = serverLocationStatus.HostName;
                backupLocationStatusBrief.HostAddress = serverLocationStatus.HostAddress;
                backupLocationStatusBrief.DisplayName = serverLocationStatus.DisplayName;
                backupLocationStatusBrief.HostType = (int)serverLocationStatus.HostType;
                backupLocationStatusBrief.HostOperatingSystemType = (int)serverLocationStatus.HostOperatingSystemType;
                backupLocationStatusBrief.ReplicationSupported = serverLocationStatus.ReplicationSupported;
                backupLocationStatusBrief.ReplicationDataConnectionEstablished = serverLocationStatus.ReplicationDataConnectionEstablished;
            }

            return backupLocationStatusBrief;
        }

        /// <summary>
        /// Variant for replication targets. It takes a ServerLocationStatus directly, so host
        /// fields are copied without a type check, and the given list of replication hosts is
        /// attached. It handles fewer availability codes than the overload above.
        /// </summary>
        public static ReplicationBackupLocationStatusBrief MapStatus(ServerLocationStatus backupLocationStatus, List<ReplicationHost> hosts)
        {
            var backupLocationStatusBrief = new ReplicationBackupLocationStatusBrief();

            // Only these seven codes are handled. Any other code, such as NetworkTimeout, leaves
            // ConnectionSuccess and ConnectionFailedReason at their initial values instead of
            // reporting a reason.
            switch (((BackupLocationStatus) backupLocationStatus).BackupLocationAvailablity)
            {
                case BackupLocationAvailablityStatus.AccessDenied:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_293"); 
                    break;
                case BackupLocationAvailablityStatus.BackupLocationNotFound:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_294");
                    break;
                case BackupLocationAvailablityStatus.InvalidUnc:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_295");
                    break;
                case BackupLocationAvailablityStatus.DriveNotReady:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_296");
                    break;
                case BackupLocationAvailablityStatus.InvalidCredentials:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_297");
                    break;
                case BackupLocationAvailablityStatus.InstanceLocationNotLocalDrive:
                    backupLocationStatusBrief.ConnectionSuccess = false;
                    backupLocationStatusBrief.ConnectionFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_298");
                    break;
                // Online is the only case here that sets ConnectionSuccess to true.
                case BackupLocationAvailablityStatus.Online:
                    backupLocationStatusBrief.ConnectionSuccess = true;
                    break;
            }
            

            // Same free space rule as the general overload. If FreeSpace is null, both sizes
            // become 0 and the reason for resource key 299 is attached.
            if (((BackupLocationStatus)backupLocationStatus).FreeSpace.HasValue)
            {
                backupLocationStatusBrief.FreeSpaceCheckSuccess = true;
                backupLocationStatusBrief.FreeSpace = ((BackupLocationStatus)backupLocationStatus).FreeSpace;
                backupLocationStatusBrief.TotalSpace = ((BackupLocationStatus)backupLocationStatus).TotalSpace;
            }
            else
            {
                backupLocationStatusBrief.FreeSpace = 0;
                backupLocationStatusBrief.TotalSpace = 0;
                backupLocationStatusBrief.FreeSpaceCheckFailedReason = Utilities.GetResource(typeof(Resources.Strings.UiExceptions), "ALTERR_USERINTERFACESERVICE_299");
            }


            // Host and replication fields are copied on every call, because the parameter type
            // guarantees a server status.
            backupLocationStatusBrief.HostName = backupLocationStatus.HostName;
            backupLocationStatusBrief.HostAddress = backupLocationStatus.HostAddress;
            backupLocationStatusBrief.DisplayName = backupLocationStatus.DisplayName;
            backupLocationStatusBrief.HostType = (int)backupLocationStatus.HostType;
            backupLocationStatusBrief.HostOperatingSystemType = (int)backupLocationStatus.HostOperatingSystemType;
            backupLocationStatusBrief.ReplicationSupported = backupLocationStatus.ReplicationSupported;
            backupLocationStatusBrief.ReplicationDataConnectionEstablished = backupLocationStatus.ReplicationDataConnectionEstablished;


            // The caller's list is stored as is, not copied, so later changes the caller makes to
            // it show up in the returned brief.
            backupLocationStatusBrief.ReplicationTargetHosts = hosts;

            return backupLocationStatusBrief;
        }
        #endregion

        #region Mapper for Specific Locations
        /// <summary>
        /// Dispatches a configuration location to its type-specific brief mapper. The `as` cast
        /// relies on LocationType matching the concrete class; if they disagree, the mapper
        /// receives null.
        /// </summary>
        private static BackupLocationBrief MapBackupLocationBrief(BackupLocation backupLocation, bool? isPrimary = null, bool? isDefault = null)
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
                case LocationType.Aws:
                    return MapS3(backupLocation as S3BackupLocation, isPrimary, isDefault);
            }
            // An unrecognised LocationType gives an empty brief with default values.
            return new BackupLocationBrief();
        }

        /// <summary>
        /// Maps a local drive location, including drive identity fields and optional sharing
        /// details. A null FreeSpace becomes 0, a missing shared credential gives an empty
        /// CredentialId, and a missing host gives an empty HostBrief instead of null.
        /// </summary>
        private static BackupLocationBrief MapLocal(LocalBackupLocation localBackupLocation, bool? isPrimary = null, bool? isDefault = null)
        {
            var backupLocationBrief = new BackupLocationBrief
            {
                Id = localBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(localBackupLocation),
                BackupLocationPoolId = localBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = localBackupLocation.Priority,
                LocationType = (int)localBackupLocation.LocationType,
                VolumeSerialNumber = localBackupLocation.VolumeSerialNumber,
                VolumeName = localBackupLocation.VolumeName,
                DeviceId = localBackupLocation.DeviceId,
                Name = Utilities.FormatBackupLocationName(localBackupLocation),
                FileSystem = localBackupLocation.FileSystem,
                Directory = localBackupLocation.Directory,
                Size = localBackupLocation.Size,
                LastUsedDeviceId = localBackupLocation.LastUsedDeviceId,
                DriveTypeId = localBackupLocation.DriveTypeId,
                FreeSpace = localBackupLocation.FreeSpace ?? 0,
                CredentialId = localBackupLocation.SharedAsCredentials == null ? string.Empty : localBackupLocation.SharedAsCredentials.ID,
                ConnectedToHost = localBackupLocation.ConnectedToHost != null ? HostMapper.Map(localBackupLocation.ConnectedToHost) : new HostBrief()
            };

            // Sharing options are filled in only when the location has shared credentials. The
            // credential is cast to UserAccountCredential, so any other credential type would
            // throw InvalidCastException here.
            if (localBackupLocation.SharedAsCredentials != null)
            {
                backupLocationBrief.SharingOptions.ShareAsPath = localBackupLocation.SharedAsPath;
                backupLocationBrief.SharingOptions.Username = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Username;
                backupLocationBrief.SharingOptions.Password = ((UserAccountCredential)localBackupLocation.SharedAsCredentials).Password;
                backupLocationBrief.SharingOptions.Domain = localBackupLocation.SharedAsCredentials.Domain;
                // The CreateNewUserAccount flag is derived, not stored. It is set when the shared
                // account's username starts with "LannotoUser_", and the comparison is
                // case-sensitive.
                backupLocationBrief.SharingOptions.CreateNewUserAccount = ((UserAccountCredential) localBackupLocation.SharedAsCredentials).Username.StartsWith("LannotoUser_");
                // Paths that mention localhost in any letter case, and empty paths, are skipped,
                // so no IpAddress is filled in for them.
                if (!string.IsNullOrEmpty(localBackupLocation.SharedAsPath) && !localBackupLocation.SharedAsPath.ToLower().Contains("localhost"))
                {
                    // The server name is the first UNC segment, so "\\fileserver\share\dir" gives
                    // "fileserver". A path without leading backslashes gives its first
                    // backslash-separated part.
                    var serverNameFromUnc = localBackupLocation.SharedAsPath.TrimStart('\\').Split('\\')[0];
                    backupLocationBrief.SharingOptions.IpAddress = serverNameFromUnc;
                }
            }

            return backupLocationBrief;
        }

        /// <summary>
        /// Maps a remote server location. With a null credential, CredentialId, Username and
        /// Password are set to empty strings. ConnectedToHost is set to an empty HostBrief, since
        /// this mapper copies no host link.
        /// </summary>
        private static BackupLocationBrief MapServer(ServerBackupLocation serverBackupLocation, bool? isPrimary = null, bool? isDefault = null)
        {
            var backupLocationBrief = new BackupLocationBrief
            {
                Id = serverBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(serverBackupLocation),
                Name = Utilities.FormatBackupLocationName(serverBackupLocation),
                BackupLocationPoolId = serverBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = serverBackupLocation.Priority,
                LocationType = (int)serverBackupLocation.LocationType,
                CredentialId = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.ID,
                Username = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.Username,
                Password = serverBackupLocation.Credential == null ? string.Empty : serverBackupLocation.Credential.Password,
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerType = (int)serverBackupLocation.ServerType,
                ControlPort = serverBackupLocation.ControlPort,
                DataPort = serverBackupLocation.DataPort,
                ReplicationDataPort = serverBackupLocation.ReplicationDataPort,
                SeedingThreshold = serverBackupLocation.SeedingThreshold,
                RealmFolderPath = serverBackupLocation.RealmFolderPath,
                ConnectedToHost = new HostBrief { HostLabel = string.Empty }
            };


            return backupLocationBrief;
        }

        /// <summary>
        /// Maps a UNC network share. Domain is read from the credential as stored, while Username
        /// and Password need a cast to UserAccountCredential, which throws if the credential is
        /// some other type.
        /// </summary>
        private static BackupLocationBrief MapNetwork(NetworkBackupLocation networkBackupLocation, bool? isPrimary = null, bool? isDefault = null)
        {
            var backupLocationBrief =  new BackupLocationBrief
            {
                Id = networkBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(networkBackupLocation),
                Name = Utilities.FormatBackupLocationName(networkBackupLocation),
                BackupLocationPoolId = networkBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = networkBackupLocation.Priority,
                LocationType = (int)networkBackupLocation.LocationType,
                CredentialId = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.ID,
                Domain = networkBackupLocation.Credential == null ? string.Empty : networkBackupLocation.Credential.Domain,
                Username = networkBackupLocation.Credential == null ? string.Empty : ((UserAccountCredential) networkBackupLocation.Credential).Username,
                Password = networkBackupLocation.Credential == null ? string.Empty : ((UserAccountCredential) networkBackupLocation.Credential).Password,
                UncPath = networkBackupLocation.UncPath,
                ConnectedToHost = new HostBrief { HostLabel = string.Empty }
            };

            return backupLocationBrief;
        }

        /// <summary>
        /// Maps a cloud storage location. The displayed username is worked out from the stored
        /// password by ComputeAzureUsername, VolumeName carries the container name, and immutable
        /// locations start as Retained. MapBackupLocationPoolBrief may later change that state to
        /// Expired.
        /// </summary>
        private static BackupLocationBrief MapCloud(CloudBackupLocation cloudBackupLocation, bool? isPrimary = null, bool? isDefault = null)
        {
            // With no credential, both arguments are empty, so the username is empty as well.
            var userName = ComputeAzureUsername(cloudBackupLocation.Credential == null ? string.Empty : cloudBackupLocation.Credential.Username,
                cloudBackupLocation.Credential == null ? string.Empty : cloudBackupLocation.Credential.Password);
            var backupLocationBrief = new BackupLocationBrief
            {
                Id = cloudBackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(cloudBackupLocation),
                Name = Utilities.FormatBackupLocationName(cloudBackupLocation),
                BackupLocationPoolId = cloudBackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = cloudBackupLocation.Priority,
                LocationType = (int)cloudBackupLocation.LocationType,
                CredentialId = cloudBackupLocation.Credential == null ? string.Empty : cloudBackupLocation.Credential.ID,
                Username = userName,
                Password = cloudBackupLocation.Credential == null ? string.Empty : cloudBackupLocation.Credential.Password,
                CloudType = (int)cloudBackupLocation.CloudType,
                IsImmutable = cloudBackupLocation.IsImmutable,
                ImmutableRetentionDays = cloudBackupLocation.ImmutableRetentionDays,
                ImmutableState = cloudBackupLocation.IsImmutable ? (ImmutableState?)ImmutableState.Retained : null,
                ConnectedToHost = new HostBrief { HostLabel = string.Empty },
                VolumeName = cloudBackupLocation.ContainerName
            };

            return backupLocationBrief;
        }

        /// <summary>
        /// Maps an S3 location by reusing general brief fields: Username holds the access key,
        /// Password the secret key, ServerType the S3 type, VolumeName the bucket and DeviceId the
        /// region. MapToS3 reads the same fields back.
        /// </summary>
        private static BackupLocationBrief MapS3(S3BackupLocation s3BackupLocation, bool? isPrimary = null, bool? isDefault = null)
        {
            var backupLocationBrief = new BackupLocationBrief
            {
                Id = s3BackupLocation.ID,
                Description = Utilities.FormatBackupLocationDescription(s3BackupLocation),
                Name = Utilities.FormatBackupLocationName(s3BackupLocation),
                BackupLocationPoolId = s3BackupLocation.BackupLocationPoolId,
                IsPrimary = isPrimary,
                IsDefault = isDefault,
                Priority = s3BackupLocation.Priority,
                LocationType = (int) s3BackupLocation.LocationType,
                CredentialId = s3BackupLocation.Credential == null ? string.Empty : s3BackupLocation.Credential.ID,
                Username = s3BackupLocation.Credential == null ? string.Empty : s3BackupLocation.Credential.AccessKey,
                Password = s3BackupLocation.Credential == null ? string.Empty : s3BackupLocation.Credential.SecretAccessKey,
                ServerType = (int) s3BackupLocation.S3Type,
                VolumeName = s3BackupLocation.BucketName,
                DeviceId = s3BackupLocation.Region,
                IsImmutable = s3BackupLocation.IsImmutable,
                ImmutableRetentionDays = s3BackupLocation.ImmutableRetentionDays,
                ImmutableState = s3BackupLocation.IsImmutable ? (ImmutableState?)ImmutableState.Retained : null,
                ConnectedToHost = new HostBrief { HostLabel = string.Empty }
            };

            return backupLocationBrief;
        }
        #endregion

        #region Specific Mappers for LocationBrief to Locations
        /// <summary>
        /// Reverse of MapLocal. TransientOriginalDirectoryForRestore is taken from the brief even
        /// though MapLocal does not fill it, and the CreateNewUserAccount and IpAddress sharing
        /// values are not stored back.
        /// </summary>
        private static BackupLocation MapToLocal(BackupLocationBrief backupLocationBrief)
        {
            // ConnectedToHost becomes null both when the brief has no host and when the host has
            // an empty Id, as with the empty HostBrief that MapServer and MapNetwork produce. Only
            // a host with an Id is mapped back through HostMapper.
            var localBackupLocation = new LocalBackupLocation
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
                ConnectedToHost = backupLocationBrief.ConnectedToHost != null ? string.IsNullOrEmpty(backupLocationBrief.ConnectedToHost.Id) ? null : HostMapper.MapBackupLocationParentHost(backupLocationBrief.ConnectedToHost) : null,
                SharedAsPath = backupLocationBrief.SharingOptions == null ? string.Empty : backupLocationBrief.SharingOptions.ShareAsPath,
                SharedAsCredentials = backupLocationBrief.SharingOptions != null ? new NetworkCredential(backupLocationBrief.CredentialId ?? string.Empty, backupLocationBrief.SharingOptions.Username ?? string.Empty, backupLocationBrief.SharingOptions.Password ?? string.Empty, backupLocationBrief.SharingOptions.Domain ?? string.Empty) : null
            };


            return localBackupLocation;
        }

        /// <summary>
        /// Reverse of MapServer. A credential object is always created, with null brief values
        /// replaced by empty strings, so a brief with no credential gives one made of empty strings
        /// instead of a null credential.
        /// </summary>
        private static BackupLocation MapToServer(BackupLocationBrief backupLocationBrief)
        {
            var serverBackupLocation = new ServerBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                Credential = new UserAccountCredential(backupLocationBrief.CredentialId ?? string.Empty, backupLocationBrief.Username ?? string.Empty, backupLocationBrief.Password ?? string.Empty),
                ServerType = (ServerBackupLocationType)backupLocationBrief.ServerType,
                ControlPort = backupLocationBrief.ControlPort,
                DataPort = backupLocationBrief.DataPort,
                ReplicationDataPort = backupLocationBrief.ReplicationDataPort,
                SeedingThreshold = backupLocationBrief.SeedingThreshold,
                RealmFolderPath = backupLocationBrief.RealmFolderPath
            };


            // The address is applied after construction through SetServerAddress, not through the
            // initializer.
            serverBackupLocation.SetServerAddress(backupLocationBrief.ServerAddress);
            return serverBackupLocation;
        }

        /// <summary>
        /// Reverse of MapNetwork. A NetworkCredential is always built, with null username,
        /// password, domain or id replaced by empty strings.
        /// </summary>
        private static BackupLocation MapToNetwork(BackupLocationBrief backupLocationBrief)
        {
            return new NetworkBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                UncPath = backupLocationBrief.UncPath,
                Credential = new NetworkCredential(backupLocationBrief.CredentialId ?? string.Empty, backupLocationBrief.Username ?? string.Empty, backupLocationBrief.Password ?? string.Empty, backupLocationBrief.Domain ?? string.Empty)
            };
        }

        /// <summary>
        /// Reverse of MapCloud. The stored username is worked out again from the password, so it
        /// matches what the forward mapping would show. VolumeName supplies the container name and
        /// CloudType is cast back from its int value.
        /// </summary>
        private static BackupLocation MapToCloud(BackupLocationBrief backupLocationBrief)
        {
            // A null password makes ComputeAzureUsername return the brief's Username unchanged.
            // The null-coalescing below then turns a null result into an empty string.
            var userName = ComputeAzureUsername(backupLocationBrief.Username, backupLocationBrief.Password);
            return new CloudBackupLocation
            {
                ID = backupLocationBrief.Id,
                Description = backupLocationBrief.Description,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                Credential = new UserAccountCredential(backupLocationBrief.CredentialId ?? string.Empty, userName ?? string.Empty, backupLocationBrief.Password ?? string.Empty),
                CloudType = (CloudBackupLocation.CloudBackupLocationType)backupLocationBrief.CloudType,
                ContainerName = backupLocationBrief.VolumeName,
                IsImmutable = backupLocationBrief.IsImmutable,
                ImmutableRetentionDays = backupLocationBrief.ImmutableRetentionDays
            };
        }

        /// <summary>
        /// Reverse of MapS3. It reads the access key from Username, the secret from Password, the
        /// S3 type from ServerType, the bucket from VolumeName and the region from DeviceId.
        /// Description is not copied onto the S3 location.
        /// </summary>
        private static BackupLocation MapToS3(BackupLocationBrief backupLocationBrief)
        {
            return new S3BackupLocation
            {
                ID = backupLocationBrief.Id,
                BackupLocationPoolId = backupLocationBrief.BackupLocationPoolId,
                Priority = backupLocationBrief.Priority,
                Credential = new S3AccountCredential(backupLocationBrief.CredentialId ?? string.Empty, backupLocationBrief.Username ?? string.Empty, backupLocationBrief.Password ?? string.Empty),
                S3Type = (S3BackupLocation.S3BackupLocationType) backupLocationBrief.ServerType,
                BucketName = backupLocationBrief.VolumeName,
                Region = backupLocationBrief.DeviceId,
                IsImmutable = backupLocationBrief.IsImmutable,
                ImmutableRetentionDays = backupLocationBrief.ImmutableRetentionDays
            };
        }

        private static string ComputeAzureUsername(string fallBackUsername, string password)
        {
            // The fallback is kept unless a later step succeeds, so a null or empty password
            // returns fallBackUsername unchanged.
            var result = fallBackUsername;

            // The outer catch swallows any exception from the account-name branch, which leaves
            // result at the fallback username.
            try
            {
                if (!string.IsNullOrEmpty(password))
                {
                    // The key is searched for in a lower-cased copy, so AccountName, accountname
                    // and ACCOUNTNAME all match. The positions found are then used on the original
                    // string.
                    int accountNameElementStart = password.ToLower().IndexOf("accountname=", StringComparison.Ordinal);

                    if (accountNameElementStart > -1)
                    {
                        var usernameStart = accountNameElementStart + "accountname=".Length;
                        // If no semicolon follows the name, usernameEnd is -1, Substring throws,
                        // and the outer catch keeps the fallback. So "AccountName=myacct" with no
                        // trailing ';' returns fallBackUsername.
                        var usernameEnd = password.ToLower().IndexOf(";", usernameStart, StringComparison.Ordinal);
                        // Cutting from the original password keeps the account name's letter case,
                        // unlike the endpoint branch below.
                        result = password.Substring(usernameStart, usernameEnd - usernameStart);
                    }
                    else
                    {
                        try
                        {
                            // Only the first semicolon-separated entry is examined, so the
                            // endpoint must come first in the string.
                            var parts = password.ToLower().Split(';');
                            if (parts.Length > 0)
                            {
                                var hostParts = parts[0].Split('=');
                                if (hostParts.Length > 1)
                                {
                                    result = new Uri(hostParts[1]).Host.Split('.')[0];
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // A value that is not a valid absolute URI, such as "sv=2020", makes
                            // the Uri constructor throw, and the fixed label is returned instead
                            // of the fallback username.
                            result = "Azure Storage Account (SAS)";
                        }
                    }
                }
            }
            catch (Exception) { }

            // The result is the fallback username, an extracted account name, or the fixed label,
            // depending on which branch finished.
            return result;
        }
        #endregion
    }
}
