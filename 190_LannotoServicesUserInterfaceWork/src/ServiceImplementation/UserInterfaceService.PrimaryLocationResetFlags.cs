/*
 * Builds two JSON payloads for the user interface from data fetched over one agent service
 * connection. The reset-flag method gathers reset flags, configured primary and offsite pools, the
 * summary view and activities. It then walks each scanned, enabled pool's machines, listing those
 * with a child activity and pairing each machine whose primary pool has moved with offsite reset
 * flags whose realm block size disagrees with the default primary location's. A private helper
 * matches a reset flag to a backup location by type-specific keys and reports that flag's block
 * size or the default. The node method groups summary entries into hosts, attaches their machines
 * and sets per-host location flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Common.Encryption;
using Lannoto.Common.Error;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Config;
using LocationType = Lannoto.Vmb.SharedContracts.Data.Config.LocationType;
using ResetBackupReason = Lannoto.Store.Contracts.ResetBackupReason;
using Lannoto.Vmb.SharedContracts.Data.Replication;
using WelleRix.Contracts.Dto;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Returns, as JSON, a pair whose key lists reset flag briefs for block-size mismatches and
        /// whose value lists machines with a child activity. Only the reset flag call decides
        /// success; when any of the other four calls fails, its list simply stays empty.
        /// </summary>
        public SimpleResponse GetResetFlagsForChangeInPrimaryLocation(List<BackupLocationPoolBrief> backupLocationPoolBriefs)
        {
            try
            {
                // Each list starts empty so that a failed call, or one returning null data, still
                // leaves a usable collection for the loops below.
                var resetFlagList = new List<ResetFlag>();
                var currentSummaryView = new List<VirtualMachineSummary>();
                var resetFlagLocationPoolBrief = new List<ResetFlagBrief>();
                var summaryViewLocationPoolBrief = new List<SummaryVirtualMachineBrief>();
                List<BackupLocationPool> configuredOffsiteLocationPools = new List<BackupLocationPool>();
                List<BackupLocationPool> configuredPrimaryLocationPools = new List<BackupLocationPool>();
                GetConfiguredLocationResult<BackupLocationPool> configuredOffsiteLocationsResult = null;
                GetConfiguredLocationResult<BackupLocationPool> configuredPrimaryLocationsResult = null;
                GetSummaryViewResult currentSummaryResult = null;
                ServiceResult<List<ResetFlag>> resetFlagsResult = null;
                ProgressActivityResult activityResult = null;

                // All five calls run inside one callback on a single connection; their results are
                // captured in the locals above and read only after OpenConnection returns.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (agentService) =>
                {
                    // Reset flags are read with the three-second timeout, while the other four
                    // reads use the medium one.
                    resetFlagsResult =
                        agentService.GetUserInterfaceResetFlags(ReadDetailsThreeSecondTimeout);

                    configuredPrimaryLocationsResult =
                        agentService.GetConfiguredLocationPools(
                            VirtualMachineType.Any,
                            WelleRix.Contracts.Dto.LocationPoolType.Primary,
                            ReadDetailsMediumTimeout);

                    configuredOffsiteLocationsResult =
                        agentService.GetConfiguredLocationPools(
                            VirtualMachineType.Any,
                            WelleRix.Contracts.Dto.LocationPoolType.OffSite,
                            ReadDetailsMediumTimeout);

                    currentSummaryResult =
                        agentService.GetSummaryView(
                            RequestSummaryViewRefreshType.ScanManagement,
                            true,
                            ReadDetailsMediumTimeout);

                    activityResult =
                        agentService.GetActivities(true, ReadDetailsMediumTimeout);
                });

                KeyValuePair<List<ResetFlagBrief>, List<SummaryVirtualMachineBrief>> resultObject;

                // When reset flags cannot be read, no brief is built and both lists stay empty;
                // the response below then reports failure.
                if (resetFlagsResult.ReturnResult == ServiceReturnResult.Success)
                {
                    // The ?? keeps the empty default when a call succeeds but returns null data;
                    // the three checks below follow the same pattern.
                    resetFlagList = resetFlagsResult.ReturnData ?? resetFlagList;
                    if (configuredPrimaryLocationsResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        configuredPrimaryLocationPools = configuredPrimaryLocationsResult.ReturnData ?? configuredPrimaryLocationPools;
                    }
                    if (configuredOffsiteLocationsResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        configuredOffsiteLocationPools = configuredOffsiteLocationsResult.ReturnData ?? configuredOffsiteLocationPools;
                    }
                    if (currentSummaryResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        currentSummaryView = currentSummaryResult.ReturnData ?? currentSummaryView;
                    }

                    // Only pools the caller marks as both scanned and enabled are examined, and
                    // these pool briefs come from the caller rather than from the agent.
                    var configuredPoolBriefList = backupLocationPoolBriefs.Where(x => x.Scanned && x.Enabled ).ToList();

                    foreach (var backupLocationPool in configuredPoolBriefList)
                    {
                        foreach (var virtualMachine in backupLocationPool.VirtualMachines)
                        {
                            // Both checks apply to the same activity. It must have a parent
                            // progress id, and its group id must equal this machine's
                            // system id.
                            if (activityResult.ReturnData != null && activityResult.ReturnData.Any(x => !string.IsNullOrEmpty(x.ParentProgressId) && virtualMachine.VirtualMachineSystemId.Equals(x.GroupId)))
                            {
                                // A machine can appear under more than one pool, so the Id check
                                // keeps it from being listed twice.
                                if (!summaryViewLocationPoolBrief.Any(x => x.Id.Equals(virtualMachine.Id)))
                                {
                                    summaryViewLocationPoolBrief.Add(virtualMachine);
                                }
                            }

                            //if this VM's summary says it has an offsite location and is OK (ok we are still checking that the reset flag says that its primary location should have been changed)
                            var currentSummaryData =
                                currentSummaryView.FirstOrDefault(vmsummary =>
                                    vmsummary.VirtualMachineSystemId ==
                                    virtualMachine.VirtualMachineSystemId && vmsummary.EncryptionGroupId == virtualMachine.EncryptionGroupId && vmsummary.VirtualMachineType != WelleRix.Contracts.Dto.VirtualMachineType.Container);

                            // A machine with no matching summary, or with a summary lacking
                            // location data, is skipped for the reset check, though it may already
                            // have been listed above.
                            if (currentSummaryData != null &&
                                currentSummaryData.BackupLocationsSummary != null)
                            {
                                // Example: if the summary's primary pool id is "P1" and this
                                // pool's Id is "P2", the value is true; a blank id also counts as
                                // changed. The comparison is ordinal and case-sensitive.
                                var LocationPoolChanged =
                                    string.IsNullOrWhiteSpace(currentSummaryData.BackupLocationsSummary.PrimaryBackupLocationPoolId) ||
                                    !currentSummaryData.BackupLocationsSummary.PrimaryBackupLocationPoolId.Equals(backupLocationPool.Id);



                                // This branch runs only when the primary pool id is missing or
                                // differs from this pool, and at least one offsite summary entry
                                // is present.
                                if (LocationPoolChanged && !virtualMachine.OffsiteLocationPoolSummaries.All(poolSummary => poolSummary == null))
                                {
                                    //get all of this system's reset flags (that are out of date|have not already granted permission to reset)
                                    var relatedResetFlags = resetFlagList.Where(flag => !flag.ResetPermissionGranted && flag.VirtualMachineSystemId == virtualMachine.VirtualMachineSystemId).ToList();

                                    // With no ungranted flag for this machine there is nothing to
                                    // compare, so the location lookups are skipped.
                                    if (relatedResetFlags.Any())
                                    {
                                        // The reference block size comes from the first location
                                        // of the default primary pool, and First throws when no
                                        // default pool exists or it has no locations, which ends
                                        // in the catch block and a failure response. If no flag
                                        // matches that location, the helper yields the default
                                        // block size string. Only the out value is used; the
                                        // returned flag is discarded.
                                        GetBlockSizeByBackupLocation(relatedResetFlags,
                                            configuredPrimaryLocationPools.First(species => species.Default)
                                                .BackupLocations.First(), out string resetFlagPrimaryLocationBlockSize);

                                        // Only scanned offsite pools are compared, and each of
                                        // their locations is checked, so one machine can yield
                                        // several briefs, one per mismatching offsite location.
                                        foreach (var offSiteLocationPool in configuredOffsiteLocationPools.Where(x => x.Scanned))
                                        {
                                            foreach (var offSiteLocation in offSiteLocationPool.BackupLocations)
                                            {
                                                // Each offsite location is matched against the same
                                                // filtered flag list, so only flags belonging to
                                                // this machine can be found.
                                                var flag = GetBlockSizeByBackupLocation(relatedResetFlags, offSiteLocation,
                                                    out string offsiteLocationBlocksize);
                                                // A brief is added only when a flag matches this
                                                // offsite location, is still ungranted, and carries
                                                // a block size differing from the primary reference;
                                                // values that differ only in letter case count as
                                                // equal and add nothing.
                                                if (flag != null && !flag.ResetPermissionGranted && !resetFlagPrimaryLocationBlockSize.Equals(offsiteLocationBlocksize, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    // The mapped brief then has its host and machine
                                                    // fields set from the caller's machine brief.
                                                    var resetFlagBrief = ResetFlagMapper.Map(flag);

                                                    resetFlagBrief.ClusterId = virtualMachine.ClusterId;
                                                    resetFlagBrief.HostId = virtualMachine.HostId;
                                                    resetFlagBrief.HostType = virtualMachine.HostType;
                                                    resetFlagBrief.HostDescription = virtualMachine.HostLabel;
                                                    resetFlagBrief.HostAddress = virtualMachine.HostName;
                                                    resetFlagBrief.VirtualMachineSystemId = virtualMachine.VirtualMachineSystemId;
                                                    resetFlagBrief.VirtualMachineId = virtualMachine.VirtualMachineId;
                                                    // The type is sent as the enum member name;
                                                    // Enum.GetName returns null for a value with no
                                                    // named member.
                                                    resetFlagBrief.VirtualMachineType = Enum.GetName(typeof(Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType), virtualMachine.VirtualMachineType);
                                                    resetFlagBrief.VirtualMachineName = virtualMachine.VirtualMachineName;
                                                    // The reason is always set to the realm block size
                                                    // change, whatever the flag's own reason, and the
                                                    // display text also depends on whether the flag is
                                                    // for a primary location.
                                                    resetFlagBrief.ResetRequiredReason = (int)ResetBackupReason.ChangeInLocationPoolRealmBlockSize;
                                                    resetFlagBrief.ResetReason = Utilities.FormatResetRequiredReason(ResetBackupReason.ChangeInLocationPoolRealmBlockSize, flag.IsPrimaryLocation);
                                                    resetFlagLocationPoolBrief.Add(resetFlagBrief);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Both lists are wrapped even when the reset flag read failed, in which case they
                // are empty.
                resultObject =
                    new KeyValuePair<List<ResetFlagBrief>, List<SummaryVirtualMachineBrief>>(
                        resetFlagLocationPoolBrief,
                        summaryViewLocationPoolBrief);

                // Error code 515 serves here and in the catch block; this path also passes the
                // reset flag result along for logging.
                return resetFlagsResult.ReturnResult == ServiceReturnResult.Success ? ResponseMapper.MapSuccess(JsonConvert.SerializeObject(resultObject)) :
                    ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_515",
                        resetFlagsResult.ReturnResult,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        String.Empty,
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        resetFlagsResult);

            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by First or raised in the loops, is traced
                // and turned into a failure with the same code but without result detail.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_515",
                        ServiceReturnResult.Failed,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns the first reset flag in the list that refers to the given location, or null,
        /// matching by keys that depend on the location type. The out value is that flag's realm
        /// block sizes, or the default block size string when nothing matches, so callers always
        /// get a string to compare. The location is cast to the concrete type implied by its
        /// LocationType, so a location whose class differs from its declared type throws
        /// InvalidCastException.
        /// </summary>
        private ResetFlag GetBlockSizeByBackupLocation(List<ResetFlag> resetFlagsToFilter,
                    BackupLocation backupLocation, out string locationBlockSize)
        {
            ResetFlag resetFlag = null;

            // Location types not listed here leave the flag null and so produce the default block
            // size.
            switch (backupLocation.LocationType)
            {
                case LocationType.Local:
                    var localBackupLocation = (LocalBackupLocation)backupLocation;

                    // Local locations must match on both volume serial number and directory, each
                    // compared ignoring case.
                    resetFlag = resetFlagsToFilter.FirstOrDefault(x => x.LocationType == LocationType.Local &&
                        x.LocalLocationVolumeSerialNumber.Equals(localBackupLocation.VolumeSerialNumber, StringComparison.OrdinalIgnoreCase) &&
                        x.LocalLocationDirectory.Equals(localBackupLocation.Directory, StringComparison.OrdinalIgnoreCase));

                    break;
                case LocationType.Network:
                    var networkBackupLocation = (NetworkBackupLocation)backupLocation;

                    // Network locations match on the UNC path alone, ignoring case.
                    resetFlag = resetFlagsToFilter.FirstOrDefault(x => x.LocationType == LocationType.Network &&
                        x.NetworkLocationUncPath.Equals(networkBackupLocation.UncPath, StringComparison.OrdinalIgnoreCase));

                    break;
                case LocationType.Server:
                    var serverBackupLocation = (ServerBackupLocation)backupLocation;

                    // Server locations need both address and user name to match; a null credential
                    // gives a null user name, which never equals a string, so no flag is found.
                    resetFlag = resetFlagsToFilter.FirstOrDefault(x => x.LocationType == LocationType.Server &&
                        x.ServerLocationAddress.Equals(serverBackupLocation.ServerAddress, StringComparison.OrdinalIgnoreCase) &&
                        x.ServerLocationUserName.Equals(serverBackupLocation.Credential?.Username, StringComparison.OrdinalIgnoreCase));
                    break;

                case LocationType.Lannoto:
                    var cloudBackupLocation = (CloudBackupLocation)backupLocation;

                    // Cloud flags have a blank address and store user name and container joined by
                    // a bar in the user name field; for user "u" and container "c" the key is
                    // "u|c". With a null credential the key is the bar followed by the container.
                    resetFlag = resetFlagsToFilter.FirstOrDefault(x => x.LocationType == LocationType.Lannoto && string.IsNullOrWhiteSpace(x.ServerLocationAddress) &&
                        x.ServerLocationUserName.Equals(cloudBackupLocation.Credential?.Username + @"|" + cloudBackupLocation.ContainerName, StringComparison.OrdinalIgnoreCase));
                    break;

                case LocationType.S3:
                    var s3BackupLocation = (S3BackupLocation)backupLocation;

                    // S3 flags also have a blank address and keep the bucket name and the S3 type,
                    // formatted as text, joined by a bar in the user name field, compared ignoring
                    // case.
                    resetFlag = resetFlagsToFilter.FirstOrDefault(x => x.LocationType == LocationType.S3 && string.IsNullOrWhiteSpace(x.ServerLocationAddress) &&
                        x.ServerLocationUserName.Equals(string.Format("{0}|{1}", s3BackupLocation.BucketName, s3BackupLocation.S3Type),
                        StringComparison.OrdinalIgnoreCase));
                    break;
            }

            // A location with no matching flag gets the default block size, so it compares equal
            // to any location whose flag carries that same default.
            locationBlockSize = resetFlag == null ? BlockSizeParameters.DefaultSizes.StringEncoding : resetFlag.RealmBlockSizes;
            return resetFlag;
        }

        /// <summary>
        /// Returns, as JSON, the sorted hosts built from the summary view, each holding its
        /// machines ordered by name, with failure codes that distinguish an unsuccessful agent call
        /// from an exception.
        /// </summary>
        public SimpleResponse GetSummaryNodes(string hostId)
        {

            try
            {
                var hostList = new List<SummaryHostBrief>();
                var clusters = new List<HostCluster>();
                var summaryList = new List<VirtualMachineSummary>();
                GetSummaryViewResult vmsResult = null;

                // Uses the Scan refresh type with the short timeout, unlike the reset-flag method,
                // which requests ScanManagement with the medium one.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (agentService) =>
                {
                    vmsResult = agentService.GetSummaryView(RequestSummaryViewRefreshType.Scan, true, ReadDetailsShortTimeout);
                });


                // A failed call skips grouping and returns failure code 092, while a successful
                // call with null data yields an empty host list.
                if (vmsResult.ReturnResult == ServiceReturnResult.Success)
                {
                    summaryList = vmsResult.ReturnData ?? summaryList;
                    foreach (var virtualMachineSummary in summaryList)
                    {
                        // One host is created per distinct parent host id, from the first summary
                        // entry naming it; later entries for the same host are skipped in this
                        // pass.
                        if (!hostList.Any(x => x.Id.Equals(virtualMachineSummary.ParentHostId)))
                        {
                            var cluster = clusters.FirstOrDefault(x => x.Id.Equals(virtualMachineSummary.ParentHostId));
                            var hostToAdd = VirtualMachineSummaryMapper.MapHost(virtualMachineSummary, cluster);

                            // When the mapped host has no label, it takes the label of the first
                            // summary entry under that host, which may be the entry the host was
                            // built from.
                            if (String.IsNullOrEmpty(hostToAdd.HostLabel))
                            {
                                var virtualMachine = summaryList.FirstOrDefault(x => x.ParentHostId.Equals(hostToAdd.Id));
                                if (virtualMachine != null)
                                {
                                    hostToAdd.HostLabel = virtualMachine.HostLabel;
                                }
                            }

                            hostList.Add(hostToAdd);
                        }
                    }
                    // Machines are attached in a second pass, after every host exists, so each
                    // host gathers all of its entries at once.
                    foreach (var host in hostList)
                    {
                        var targetHostId = host.Id;
                        // The id is copied for the lambda, and machines are ordered by name using
                        // the default, culture-sensitive string comparer.
                        foreach (var virtualMachineSummary in summaryList.Where(x => x.ParentHostId == targetHostId).OrderBy(x => x.VirtualMachineName).ToList())
                        {
                            host.VirtualMachines.Add(VirtualMachineSummaryMapper.MapVirtualMachine(virtualMachineSummary, logProvider));
                        }
                        // A host is flagged as having local or offsite locations when at least one
                        // of its machines has one; a host with no machines gets false for both.
                        host.HasLocalConfigured = host.VirtualMachines.Any(x => x.HasLocalLocation);
                        host.HasOffsiteConfigured = host.VirtualMachines.Any(x => x.HasOffsiteLocation);
                    }

                }

                // HostMapper.Sort orders the hosts before serialization; the grouping above only
                // fixes the order of machines within each host.
                return vmsResult.ReturnResult == ServiceReturnResult.Success
                    ? ResponseMapper.MapSuccess(JsonConvert.SerializeObject(HostMapper.Sort(hostList)))
                    : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_092",
                        ServiceReturnResult.Failed,
                        ErrorDisplayType.PageAlert,
                        ErrorMessageSeverity.Error,
                        string.Empty,
                        logProvider,
                        MethodBase.GetCurrentMethod().Name,
                        vmsResult);

            }
            catch (Exception ex)
            {
                // Exceptions use code 093, distinct from the 092 returned for an unsuccessful
                // agent call, so the two failures can be told apart.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_093",
                    ServiceReturnResult.Failed,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error);
            }
        }
    }
}
