/*
 * Collects the current configuration, licensing, host, infrastructure-tree, virtual machine and
 * replication state and flattens it into keyed rows of string columns held by an
 * MspDatabaseBuilder. Summary rows come from the summary providers. Clusters, hosts, notification
 * settings, VMs and licenses are read inside one config unit of work, and licenses are checked
 * through the licensing provider along the way. Tables are then emitted in a fixed order: agent,
 * cluster, license, host, infrastructure, virtual_machine, replication_summary. Every table except
 * agent is skipped when it has no rows. Enums and booleans are written as integer strings, dates
 * use Settings.DateFormat with the invariant culture, and most empty optional IDs become null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using ClusterVmIdentifier = Lannoto.Vmb.SharedContracts.Data.Config.ClusterVmIdentifier;
using HostCluster = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostCluster;
using InfrastructureSummary = Lannoto.Contracts.Data.HostManagement.InfrastructureSummary;

namespace Lannoto.Providers.MspClient
{
    public partial class MspApiClientProvider : IMspApiClientProvider
    {
        #region Private Methods

        /// <summary>
        /// Builds the whole snapshot in one pass and returns the builder's DatabaseData. Only the
        /// agent table is certain to exist; any other table appears only when its source list is
        /// non-empty.
        /// </summary>
        private List<DatabaseData> GetCurrentInfrastructureData()
        {
            // Out targets for VerifyLicenseKey, declared once and reused by every loop iteration.
            // Each use reads them straight after the call that assigns them.
            CannotUseLicenseKeyReason cannotUseLicenseKey = default(CannotUseLicenseKeyReason);
            // Only read right after VerifyLicenseKey fills it, so its starting null is never read
            // as a result.
            LicenseDetails licenseVerificationDetails = null;
            List<HostBase> hosts;

            // The builder collects tables and rows in the order AddTable and AddRow are called
            // below. Each table's rows must therefore follow its own AddTable call.
            MspDatabaseBuilder builder = new MspDatabaseBuilder(providerFactory, logProvider);
            // These rows are mutated later, because host nodes get their Label replaced by the
            // matching host's label before export.
            List<InfrastructureSummary> infrastructureRows = providerFactory.VirtualMachineSummaryProvider.GetInfrastructure();
            // An empty identifier list is passed, and the result is materialised with ToList
            // because it is enumerated again for every host and every VM lookup below.
            List<VirtualMachineSummary> vmSummaryRows = providerFactory.VirtualMachineSummaryProvider.Get(new List<ClusterVmIdentifier>()).ToList();
            // Materialised so the Any check and the later loop do not enumerate the source twice.
            List<VirtualMachineReplicationSummary> vmReplicationSummaryRows = providerFactory.ReplicationSummary.GetVirtualMachineReplicationSummary().ToList();
            List<HostCluster> hostClusters;
            List<VirtualMachineBase> vms;
            List<NotificationSetting> notificationSettings;
            // Filled from two sources: licenses referenced by VMs, then licenses bound to hosts
            // whose key is not yet present. Each entry becomes one row of the license table.
            List<LicenseDetails> licenses = new List<LicenseDetails>();
            // All config reads, including every license lookup, must happen before the unit of
            // work is disposed at the end of this block. Everything used afterwards is copied into
            // local lists first.
            using (var config = providerFactory.Config.GetConfigUow())
            {
                hostClusters = config.Clusters.GetDetailsOnly().ToList();
                hosts = config.Hosts.GetHostDetailsOnly().ToList();
                notificationSettings = config.NotificationSettings.Get().ToList();

                // Kept after the block because the virtual_machine table uses it for LicenseId,
                // backup-location flags and host matching.
                vms = config.VirtualMachines.GetVmsBase().ToList();
                // Skips VMs with a null or empty LicenseId. Distinct uses the default
                // case-sensitive string comparison, so IDs differing only in case are looked up
                // separately.
                foreach (string licenseId in vms.Where(x => !string.IsNullOrEmpty(x.LicenseId)).Select(y => y.LicenseId).Distinct())
                {
                    // A license ID that resolves to nothing is skipped, and no row is emitted for
                    // it.
                    LicenseDetails license = config.Licenses.Get(licenseId);
                    if (license != null)
                    {
                        // TrialV2 licenses are marked verified without calling the verifier. The
                        // license table later also blanks their SignedLicenseKey.
                        if (license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.TrialV2)
                        {
                            license.Verified = true;
                        }
                        else
                        {
                            // Verification failures must not abort the snapshot. Any exception is
                            // caught per license so the remaining licenses are still processed.
                            try
                            {
                                // Verification runs against the signed key. The out parameters
                                // carry the verified flag and, on failure, the reason the key
                                // cannot be used.
                                providerFactory.LicensingProvider.VerifyLicenseKey(license.SignedLicenseKey, false, null, out licenseVerificationDetails, out cannotUseLicenseKey);
                                license.Verified = licenseVerificationDetails.Verified;
                                // The reason is copied only when verification returned an explicit
                                // false. When Verified comes back null, the stored reason is left
                                // unchanged.
                                if (license.Verified.HasValue)
                                {
                                    if (!license.Verified.Value)
                                    {
                                        license.CannotUseLicenseKeyReason = cannotUseLicenseKey;
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Logs under this method's name with the license key, then records
                                // the license as unverified with UnknownError.
                                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, string.Format("Could not verify license: {0}", license.LicenseKey), e);
                                license.Verified = false;
                                license.CannotUseLicenseKeyReason = CannotUseLicenseKeyReason.UnknownError;
                            }
                        }
                        // Added whether or not verification succeeded, so failed licenses still
                        // produce a row carrying their reason.
                        licenses.Add(license);
                    }
                }

                // Second pass: hosts with a license key ID can own licenses that no VM references.
                // Those are fetched by host ID so they still appear in the license table.
                foreach (HostBase host in hosts.Where(x => !string.IsNullOrEmpty(x.LicenseKeyId)))
                {
                    // The host's LicenseKeyId is compared, ignoring case, with the LicenseKey of
                    // licenses already collected. This includes licenses added by earlier hosts in
                    // this loop.
                    if (!licenses.Any(x => x.LicenseKey.Equals(host.LicenseKeyId, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Host-bound licenses found here are added as stored and are not sent
                        // through VerifyLicenseKey. Their Verified value is whatever the config
                        // returned.
                        LicenseDetails hostLicense = config.Licenses.GetByHostId(host.ID);
                        if (hostLicense != null)
                        {
                            licenses.Add(hostLicense);
                        }
                    }
                }
            }

            // The agent table always gets exactly one row, keyed by the MSP agent ID, even when
            // nothing else is configured.
            builder.AddTable("agent");
            List<string> agentRowKeys = new List<string>() { this.providerFactory.MspProvider.AgentId };
            List<KeyValuePair<string, string>> agentRowColumns = new List<KeyValuePair<string, string>>();
            agentRowColumns.Add(new KeyValuePair<string, string>("Version", this.providerFactory.ProductVersion));
            // Only the FailedBackup notification setting decides ManagesNotifications. Other
            // notification types are ignored here.
            var notificationSetting = notificationSettings.FirstOrDefault(x => x.NotificationType == NotificationType.FailedBackup);
            // True only when that setting exists and AllowFromMsp is true. A missing setting
            // yields false.
            var isMspManagingEmails = notificationSetting != null && notificationSetting.AllowFromMsp == true;
            // Convert.ToInt32 on a bool gives 1 or 0, so the column holds "1" or "0".
            agentRowColumns.Add(new KeyValuePair<string, string>("ManagesNotifications", Convert.ToInt32(isMspManagingEmails).ToString()));
            builder.AddRow(agentRowKeys, agentRowColumns);

            // The cluster table is omitted entirely when no clusters are configured, rather than
            // emitted empty.
            if (hostClusters.Any())
            {
                builder.AddTable("cluster");
                foreach (var cluster in hostClusters)
                {
                    // Rows are keyed by cluster ID alone, and the same ID is also written as the
                    // Id column.
                    List<string> hostClusterKeys = new List<string>() { cluster.ID };
                    List<KeyValuePair<string, string>> hostClusterColumns = new List<KeyValuePair<string, string>>();
                    hostClusterColumns.Add(new KeyValuePair<string, string>("Id", cluster.ID));
                    hostClusterColumns.Add(new KeyValuePair<string, string>("ClusterName", cluster.ClusterName));
                    hostClusterColumns.Add(new KeyValuePair<string, string>("ClusterAddress", cluster.ClusterAddress));
                    // The enum is cast to its integer value, so the column carries a number rather
                    // than the enum name.
                    hostClusterColumns.Add(new KeyValuePair<string, string>("ClusterType", ((int)cluster.ClusterType).ToString()));
                    builder.AddRow(hostClusterKeys, hostClusterColumns);
                }
            }

            // Rows come from both VM-referenced and host-bound licenses, each keyed by its
            // LicenseKey.
            if (licenses.Any())
            {
                builder.AddTable("license");
                foreach (var license in licenses)
                {
                    List<string> licenseKeys = new List<string>() { license.LicenseKey };
                    List<KeyValuePair<string, string>> licenseColumns = new List<KeyValuePair<string, string>>();
                    licenseColumns.Add(new KeyValuePair<string, string>("Id", license.LicenseKey));
                    // Verified is nullable. Convert.ToInt32 yields 0 for both false and null, and
                    // 1 only for true.
                    licenseColumns.Add(new KeyValuePair<string, string>("Verified", System.Convert.ToInt32(license.Verified).ToString()));
                    // Set only on explicit verification failure or exception. Otherwise it keeps
                    // the value the license already had.
                    licenseColumns.Add(new KeyValuePair<string, string>("VerificationFailedReason", ((int)license.CannotUseLicenseKeyReason).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("Edition", ((int)license.Edition).ToString()));
                    // EditionName is chosen by flags first. Spla gives "SPLA", Spla2 gives
                    // "SPLA2", and only when neither is set is the LicenseKeyEdition enum name
                    // used.
                    if (license.Spla)
                        licenseColumns.Add(new KeyValuePair<string, string>("EditionName", "SPLA"));

                    if (license.Spla2)
                        licenseColumns.Add(new KeyValuePair<string, string>("EditionName", "SPLA2"));

                    // Enum.GetName returns null when the value has no named member, which would
                    // make EditionName null.
                    if (!license.Spla && !license.Spla2)
                        licenseColumns.Add(new KeyValuePair<string, string>("EditionName", Enum.GetName(typeof(LicenseKeyEdition), license.Edition)));

                    // Trial dates are written only for TrialV2 licenses that have a
                    // TrialStartDate. Other licenses get neither TrialStartDate nor TrialEndDate
                    // columns.
                    if (license.Edition == LicenseKeyEdition.TrialV2)
                    {
                        if (license.TrialStartDate.HasValue)
                        {
                            licenseColumns.Add(new KeyValuePair<string, string>("TrialStartDate", license.TrialStartDate.Value.ToString(Settings.DateFormat, CultureInfo.InvariantCulture)));
                            // The end date prefers HciTrialEndDate and falls back to ExpiryDate.
                            // License dates are formatted as stored, without conversion to
                            // universal time.
                            if (license.HciTrialEndDate.HasValue)
                            {
                                licenseColumns.Add(new KeyValuePair<string, string>("TrialEndDate", license.HciTrialEndDate.Value.ToString(Settings.DateFormat, CultureInfo.InvariantCulture)));
                            }
                            else
                            {
                                licenseColumns.Add(new KeyValuePair<string, string>("TrialEndDate", license.ExpiryDate.Value.ToString(Settings.DateFormat, CultureInfo.InvariantCulture)));
                            }
                        }
                    }

                    // TrialV2 licenses export an empty SignedLicenseKey. All other editions export
                    // the stored signed key.
                    licenseColumns.Add(new KeyValuePair<string, string>("SignedLicenseKey", license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.TrialV2 ? string.Empty : license.SignedLicenseKey));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowedGuests", license.AllowedGuests.ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowedBackInTimeRestore", license.AllowedBackInTimeRestore.ToString()));
                    // Each Allow flag is exported as "1" or "0" in the same way.
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowRestoreAs", System.Convert.ToInt32(license.AllowRestoreAs).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowRestoreImport", System.Convert.ToInt32(license.AllowRestoreImport).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowFileLevelRestore", System.Convert.ToInt32(license.AllowFileLevelRestore).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowClusterSupport", System.Convert.ToInt32(license.AllowClusterSupport).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowEncryption", System.Convert.ToInt32(license.AllowEncryption).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowExchangeRestore", System.Convert.ToInt32(license.AllowExchangeRestore).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowOffsiteCopies", System.Convert.ToInt32(license.AllowOffsiteCopies).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowCentralManagementConsole", System.Convert.ToInt32(license.AllowCentralManagementConsole).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("Spla", System.Convert.ToInt32(license.Spla).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("Spla2", System.Convert.ToInt32(license.Spla2).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("Deactivated", System.Convert.ToInt32(license.Deactivated).ToString()));
                    // Disconnected is 1 only when the license is not deactivated, has a
                    // DeactivationDate, and Verified is explicitly true. A null Verified gives 0.
                    licenseColumns.Add(new KeyValuePair<string, string>("Disconnected", System.Convert.ToInt32(!license.Deactivated && license.DeactivationDate.HasValue && license.Verified.HasValue && license.Verified.Value).ToString()));
                    // Only SPLA licenses with a DeactivationDate get a count. TimeSpan.Days
                    // truncates toward zero and then one is added. A date 2.5 days ahead gives 2 +
                    // 1 = 3; a date 1.5 days past gives -1 + 1 = 0. Every other license gets 0.
                    var deactivationDays = license.Spla && license.DeactivationDate.HasValue ? (license.DeactivationDate.Value - DateTime.Now).Days + 1 : 0;
                    licenseColumns.Add(new KeyValuePair<string, string>("DeactivationDays", deactivationDays.ToString()));
                    // DeactivationDate is emitted only when set, so consumers must treat a missing
                    // column as no date.
                    if (license.DeactivationDate.HasValue)
                    {
                        licenseColumns.Add(new KeyValuePair<string, string>("DeactivationDate", license.DeactivationDate.Value.ToString(Settings.DateFormat, CultureInfo.InvariantCulture)));
                    }
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowDeduplication", System.Convert.ToInt32(license.AllowDeduplication).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowInstantBoot", System.Convert.ToInt32(license.AllowInstantBoot).ToString()));
                    licenseColumns.Add(new KeyValuePair<string, string>("AllowCloudManagementConsole", System.Convert.ToInt32(license.AllowCloudManagementConsole).ToString()));
                    // The license Type enum is converted through Convert.ToInt32, giving its
                    // underlying integer value.
                    licenseColumns.Add(new KeyValuePair<string, string>("LicenseType", System.Convert.ToInt32(license.Type).ToString()));

                    builder.AddRow(licenseKeys, licenseColumns);
                }
            }

            // Host rows are keyed by host ID. VM counts and backup statuses are derived from the
            // summary rows, not the config VM list.
            if (hosts.Any())
            {
                builder.AddTable("host");
                foreach (var host in hosts)
                {
                    // The host ID is both the row key and the Id column.
                    List<string> hostKeys = new List<string>() { host.ID };
                    List<KeyValuePair<string, string>> hostColumns = new List<KeyValuePair<string, string>>();
                    hostColumns.Add(new KeyValuePair<string, string>("Id", host.ID));
                    hostColumns.Add(new KeyValuePair<string, string>("HostAddress", host.HostAddress));
                    hostColumns.Add(new KeyValuePair<string, string>("HostName", host.HostName));
                    hostColumns.Add(new KeyValuePair<string, string>("HostFriendlyName", host.HostLabel));
                    hostColumns.Add(new KeyValuePair<string, string>("HostType", ((int)host.HostType).ToString()));
                    hostColumns.Add(new KeyValuePair<string, string>("LicenseKeyId", host.LicenseKeyId));
                    // Empty strings are normalised to null for HardwareId and ExternalIdentifier.
                    // Other string columns such as ClusterId pass through unchanged.
                    hostColumns.Add(new KeyValuePair<string, string>("HardwareId", !string.IsNullOrEmpty(host.HardwareId) ? host.HardwareId : null));
                    hostColumns.Add(new KeyValuePair<string, string>("ExternalIdentifier", !string.IsNullOrEmpty(host.ExternalIdentifier) ? host.ExternalIdentifier : null));
                    hostColumns.Add(new KeyValuePair<string, string>("ClusterId", host.ClusterId));
                    hostColumns.Add(new KeyValuePair<string, string>("Removed", Convert.ToInt32(host.Removed).ToString()));
                    // Counts summary rows whose HostId matches ignoring case. For example, three
                    // summaries on "h1" and one on "H1" give 4.
                    hostColumns.Add(new KeyValuePair<string, string>("VirtualMachineCount", Convert.ToInt32(vmSummaryRows.Count(x => string.Equals(x.HostId, host.ID, StringComparison.OrdinalIgnoreCase))).ToString()));
                    // Backup and offsite statuses are computed by HostHelper from the same
                    // case-insensitive subset of VM summaries. That subset is filtered again for
                    // each column.
                    hostColumns.Add(new KeyValuePair<string, string>("BackupStatus", ((int)HostHelper.GetBackupStatus(vmSummaryRows.Where(x => string.Equals(x.HostId, host.ID, StringComparison.OrdinalIgnoreCase)))).ToString()));
                    hostColumns.Add(new KeyValuePair<string, string>("OffsiteCopyStatus", ((int)HostHelper.GetOffsiteCopyStatus(vmSummaryRows.Where(x => string.Equals(x.HostId, host.ID, StringComparison.OrdinalIgnoreCase)))).ToString()));
                    hostColumns.Add(new KeyValuePair<string, string>("Version", host.Version));
                    hostColumns.Add(new KeyValuePair<string, string>("Status", ((int)host.HostAccessibiltyStatus).ToString()));
                    builder.AddRow(hostKeys, hostColumns);
                }
            }

            // Infrastructure rows form a parent/child tree. Each row carries its own Id and a
            // ParentId.
            if (infrastructureRows.Any())
            {
                builder.AddTable("infrastructure");
                foreach (var infrastructureRow in infrastructureRows)
                {
                    // Host nodes take the configured host label, overwriting the Label on the
                    // provider's row. Rows with no matching host keep their original label.
                    if (infrastructureRow.NodeType == NodeType.Host && hosts.Any())
                    {
                        var matchingHost = hosts.FirstOrDefault(x => x.ID.Equals(infrastructureRow.HostId, StringComparison.OrdinalIgnoreCase));
                        if (matchingHost != null)
                            infrastructureRow.Label = matchingHost.HostLabel;
                    }

                    // Infrastructure rows are keyed by their node Id alone.
                    List<string> infrastructureKeys = new List<string>() { infrastructureRow.Id };
                    List<KeyValuePair<string, string>> infrastructureColumns = new List<KeyValuePair<string, string>>();
                    infrastructureColumns.Add(new KeyValuePair<string, string>("Id", infrastructureRow.Id));
                    // Applies only to host nodes whose ParentId is null or empty. The substituted
                    // parent ID combines the agent ID and the platform enum name, for example
                    // "<agentId>_<PlatformName>".
                    if (infrastructureRow.NodeType == NodeType.Host
                        && (string.IsNullOrEmpty(infrastructureRow.ParentId)))
                    {
                        //orphaned host node: assign a fake parent so that it is visible from the client
                        infrastructureColumns.Add(new KeyValuePair<string, string>("ParentId", $"{providerFactory.MspProvider.AgentId}_{infrastructureRow.Platform.ToString()}"));
                    }
                    else
                    {
                        // Non-host nodes, and host nodes that already have a parent, keep their
                        // ParentId as given, even if it is empty.
                        infrastructureColumns.Add(new KeyValuePair<string, string>("ParentId", infrastructureRow.ParentId));
                    }
                    infrastructureColumns.Add(new KeyValuePair<string, string>("Label", infrastructureRow.Label));
                    infrastructureColumns.Add(new KeyValuePair<string, string>("Platform", ((int)infrastructureRow.Platform).ToString()));
                    infrastructureColumns.Add(new KeyValuePair<string, string>("NodeType", ((int)infrastructureRow.NodeType).ToString()));
                    infrastructureColumns.Add(new KeyValuePair<string, string>("Status", ((int)infrastructureRow.Status).ToString()));
                    infrastructureColumns.Add(new KeyValuePair<string, string>("ClusterId", infrastructureRow.ClusterId));
                    infrastructureColumns.Add(new KeyValuePair<string, string>("MigratedClusterId", infrastructureRow.MigratedClusterId));
                    // An empty HostId is exported as null, while ClusterId and MigratedClusterId
                    // pass through as given.
                    infrastructureColumns.Add(new KeyValuePair<string, string>("HostId", !string.IsNullOrEmpty(infrastructureRow.HostId) ? infrastructureRow.HostId : null));
                    infrastructureColumns.Add(new KeyValuePair<string, string>("Configured", Convert.ToInt32(infrastructureRow.Configured).ToString()));
                    builder.AddRow(infrastructureKeys, infrastructureColumns);
                }

            }

            // VM rows come from the summary rows, not the config VM list, so a configured VM
            // without a summary produces no row.
            if (vmSummaryRows.Any())
            {
                builder.AddTable("virtual_machine");
                // Pairs every config VM with its host, matching IDs ignoring case. SingleOrDefault
                // throws if more than one host matches, so host IDs are expected to be unique
                // ignoring case.
                var vmOptionalParams = vms.Select(x => new { vm = x, host = hosts.SingleOrDefault(y => y.ID.Equals(x.HostId, StringComparison.OrdinalIgnoreCase)) }).ToList();
                foreach (var vmSummaryRow in vmSummaryRows)
                {
                    // VM rows use a composite key of ClusterId and VirtualMachineSystemId. The
                    // database ID is exported separately as VirtualMachineDbId.
                    List<string> vmKeys = new List<string>() { vmSummaryRow.ClusterId, vmSummaryRow.VirtualMachineSystemId };
                    List<KeyValuePair<string, string>> vmColumns = new List<KeyValuePair<string, string>>();
                    vmColumns.Add(new KeyValuePair<string, string>("ClusterId", vmSummaryRow.ClusterId));
                    vmColumns.Add(new KeyValuePair<string, string>("HostId", vmSummaryRow.HostId));
                    vmColumns.Add(new KeyValuePair<string, string>("VirtualMachineSystemId", vmSummaryRow.VirtualMachineSystemId));
                    // The summary's VirtualMachineId is the config VM ID. It is used again below
                    // to look up backup locations.
                    vmColumns.Add(new KeyValuePair<string, string>("VirtualMachineDbId", vmSummaryRow.VirtualMachineId));
                    
                    vmColumns.Add(new KeyValuePair<string, string>("VirtualMachineName", vmSummaryRow.VirtualMachineName));
                    vmColumns.Add(new KeyValuePair<string, string>("VirtualMachineType", ((int)vmSummaryRow.VirtualMachineType).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("HostName", vmSummaryRow.HostName));
                    vmColumns.Add(new KeyValuePair<string, string>("HostType", ((int)vmSummaryRow.HostType).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("Configured", Convert.ToInt32(vmSummaryRow.Configured).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("MarkedForDeletion", Convert.ToInt32(vmSummaryRow.MarkedForDeletion).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupHasWarnings", Convert.ToInt32(vmSummaryRow.LastBackupHasWarnings).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupJobId", !string.IsNullOrEmpty(vmSummaryRow.LastBackupJobId) ? vmSummaryRow.LastBackupJobId : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupResult", ((int)vmSummaryRow.LastBackupResult).ToString()));
                    // VM timestamps are converted to universal time before formatting. A null time
                    // is written as a null column value.
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupTime", vmSummaryRow.LastBackupTime.HasValue ? vmSummaryRow.LastBackupTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedBackupTime", vmSummaryRow.LastAttemptedBackupTime.HasValue ? vmSummaryRow.LastAttemptedBackupTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupTotalVmSourceSize", vmSummaryRow.LastBackupTotalVmSourceSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupTotalLatestSize", vmSummaryRow.LastBackupTotalLatestSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedBackupTotalVmSourceSize", vmSummaryRow.LastAttemptedBackupTotalVmSourceSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedBackupTotalLatestSize", vmSummaryRow.LastAttemptedBackupTotalLatestSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupScheduleTime", vmSummaryRow.LastBackupScheduleTime.HasValue ? vmSummaryRow.LastBackupScheduleTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    // The plain value is bool.ToString, "True" or "False". When true, an
                    // underscore and the last attempted backup time in universal time are
                    // appended, giving "True_<formatted time>".
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupIsInterim",
                                                                    vmSummaryRow.LastBackupIsInterim ?
                                                                        vmSummaryRow.LastBackupIsInterim.ToString() + '_' + vmSummaryRow.LastAttemptedBackupTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture)
                                                                        : vmSummaryRow.LastBackupIsInterim.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("NextBackupTime", vmSummaryRow.NextBackupTime.HasValue ? vmSummaryRow.NextBackupTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));

                    vmColumns.Add(new KeyValuePair<string, string>("TotalBackupSize", vmSummaryRow.TotalBackupSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupOriginalTransferSize", vmSummaryRow.LastBackupOriginalTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedBackupOriginalTransferSize", vmSummaryRow.LastAttemptedBackupOriginalTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupProcessedTransferSize", vmSummaryRow.LastBackupProcessedTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedBackupProcessedTransferSize", vmSummaryRow.LastAttemptedBackupProcessedTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastBackupDuration", vmSummaryRow.LastBackupDuration.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedBackupDuration", vmSummaryRow.LastAttemptedBackupDuration.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyHasWarnings", Convert.ToInt32(vmSummaryRow.LastOffsiteHasWarnings).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyJobId", !string.IsNullOrEmpty(vmSummaryRow.LastOffsiteCopyJobId) ? vmSummaryRow.LastOffsiteCopyJobId : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyResult", ((int)vmSummaryRow.LastOffsiteCopyResult).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyTime", vmSummaryRow.LastOffsiteCopyTime.HasValue ? vmSummaryRow.LastOffsiteCopyTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTime", vmSummaryRow.LastAttemptedOffsiteCopyTime.HasValue ? vmSummaryRow.LastAttemptedOffsiteCopyTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyScheduleTime", vmSummaryRow.LastOffsiteCopyScheduleTime.HasValue ? vmSummaryRow.LastOffsiteCopyScheduleTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("NextOffsiteCopyTime", vmSummaryRow.NextOffsiteCopyTime.HasValue ? vmSummaryRow.NextOffsiteCopyTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));

                    vmColumns.Add(new KeyValuePair<string, string>("TotalOffsiteCopySize", vmSummaryRow.TotalOffsiteCopySize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyOriginalTransferSize", vmSummaryRow.LastOffsiteCopyOriginalTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyOriginalTransferSize", vmSummaryRow.LastAttemptedOffsiteCopyOriginalTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyProcessedTransferSize", vmSummaryRow.LastOffsiteCopyProcessedTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyProcessedTransferSize", vmSummaryRow.LastAttemptedOffsiteCopyProcessedTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyDuration", vmSummaryRow.LastOffsiteCopyDuration.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyDuration", vmSummaryRow.LastAttemptedOffsiteCopyDuration.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyTotalVmSourceSize", vmSummaryRow.LastOffsiteCopyTotalVmSourceSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastOffsiteCopyTotalLatestSize", vmSummaryRow.LastOffsiteCopyTotalLatestSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTotalVmSourceSize", vmSummaryRow.LastAttemptedOffsiteCopyTotalVmSourceSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedOffsiteCopyTotalLatestSize", vmSummaryRow.LastAttemptedOffsiteCopyTotalLatestSize.ToString()));

                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyHasWarnings", Convert.ToInt32(vmSummaryRow.LastSecondOffsiteHasWarnings).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyJobId", !string.IsNullOrEmpty(vmSummaryRow.LastSecondOffsiteCopyJobId) ? vmSummaryRow.LastSecondOffsiteCopyJobId : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyResult", ((int)vmSummaryRow.LastSecondOffsiteCopyResult).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyTime", vmSummaryRow.LastSecondOffsiteCopyTime.HasValue ? vmSummaryRow.LastSecondOffsiteCopyTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedSecondOffsiteCopyTime", vmSummaryRow.LastAttemptedSecondOffsiteCopyTime.HasValue ? vmSummaryRow.LastAttemptedSecondOffsiteCopyTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyScheduleTime", vmSummaryRow.LastSecondOffsiteCopyScheduleTime.HasValue ? vmSummaryRow.LastSecondOffsiteCopyScheduleTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));

                    vmColumns.Add(new KeyValuePair<string, string>("TotalSecondOffsiteCopySize", vmSummaryRow.TotalSecondOffsiteCopySize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyOriginalTransferSize", vmSummaryRow.LastSecondOffsiteCopyOriginalTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedSecondOffsiteCopyOriginalTransferSize", vmSummaryRow.LastAttemptedSecondOffsiteCopyOriginalTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyProcessedTransferSize", vmSummaryRow.LastSecondOffsiteCopyProcessedTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedSecondOffsiteCopyProcessedTransferSize", vmSummaryRow.LastAttemptedSecondOffsiteCopyProcessedTransferSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyDuration", vmSummaryRow.LastSecondOffsiteCopyDuration.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedSecondOffsiteCopyDuration", vmSummaryRow.LastAttemptedSecondOffsiteCopyDuration.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyTotalVmSourceSize", vmSummaryRow.LastSecondOffsiteCopyTotalVmSourceSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastSecondOffsiteCopyTotalLatestSize", vmSummaryRow.LastSecondOffsiteCopyTotalLatestSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedSecondOffsiteCopyTotalVmSourceSize", vmSummaryRow.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedSecondOffsiteCopyTotalLatestSize", vmSummaryRow.LastAttemptedSecondOffsiteCopyTotalLatestSize.ToString()));

                    vmColumns.Add(new KeyValuePair<string, string>("FirstOffsiteBackupLocationPoolId", vmSummaryRow.FirstOffsiteBackupLocationPoolId));
                    vmColumns.Add(new KeyValuePair<string, string>("SecondOffsiteBackupLocationPoolId", vmSummaryRow.SecondOffsiteBackupLocationPoolId));

                    vmColumns.Add(new KeyValuePair<string, string>("LastVerificationJobId", !string.IsNullOrEmpty(vmSummaryRow.LastVerificationJobId) ? vmSummaryRow.LastVerificationJobId : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastVerificationResult", ((int)vmSummaryRow.LastVerificationResult).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastVerificationType", ((int)vmSummaryRow.LastVerificationType).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastVerificationTime", vmSummaryRow.LastVerificationTime.HasValue ? vmSummaryRow.LastVerificationTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedVerificationType", ((int)vmSummaryRow.LastAttemptedVerificationType).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedVerificationTime", vmSummaryRow.LastAttemptedVerificationTime.HasValue ? vmSummaryRow.LastAttemptedVerificationTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    vmColumns.Add(new KeyValuePair<string, string>("LastVerificationScheduleTime", vmSummaryRow.LastVerificationScheduleTime.HasValue ? vmSummaryRow.LastVerificationScheduleTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    // Takes the LicenseId of the first config VM whose system ID matches ignoring
                    // case and whose host belongs to the summary's cluster. With no match, or a VM
                    // without a host, the value is null.
                    vmColumns.Add(new KeyValuePair<string, string>("LicenseId", vmOptionalParams.FirstOrDefault(x => x.vm.VirtualMachineSystemId.Equals(vmSummaryRow.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) && x.host != null && x.host.ClusterId.Equals(vmSummaryRow.ClusterId, StringComparison.OrdinalIgnoreCase))?.vm.LicenseId));

                    vmColumns.Add(new KeyValuePair<string, string>("NextVerificationTime", vmSummaryRow.NextVerificationTime.HasValue ? vmSummaryRow.NextVerificationTime.Value.ToUniversalTime().ToString(Settings.DateFormat, CultureInfo.InvariantCulture) : null));
                    // Both flags default to false and stay false when the summary has no
                    // VirtualMachineId or no config VM matches.
                    var hasPrimaryBackupLocation = false;
                    var hasOffsiteLocation = false;
                    if (!string.IsNullOrEmpty(vmSummaryRow.VirtualMachineId))
                    {
                        // This lookup uses exact, case-sensitive equality, unlike the
                        // case-insensitive host and system-ID matches elsewhere in this method.
                        var vm = vms.FirstOrDefault(x => x.ID.Equals(vmSummaryRow.VirtualMachineId));
                        if (vm != null)
                        {
                            hasPrimaryBackupLocation = !string.IsNullOrWhiteSpace(vm.PrimaryBackupLocationId);
                            // An offsite location counts only when the secondary location list
                            // exists and has at least one entry.
                            hasOffsiteLocation = (vm.SecondaryBackupLocationsIds != null
                                                  && vm.SecondaryBackupLocationsIds.Any());
                        }
                    }

                    vmColumns.Add(new KeyValuePair<string, string>("HasBackupLocation", Convert.ToInt32(hasPrimaryBackupLocation).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("HasOffsiteLocation", Convert.ToInt32(hasOffsiteLocation).ToString()));
                    // Template, CDP and replication settings come from the summary's
                    // BackupSettingsSummary, which is read without a null check.
                    vmColumns.Add(new KeyValuePair<string, string>("ConfigurationTemplateVersionGuid", vmSummaryRow.BackupSettingsSummary.CmcConfigurationTemplateVersionGuid));
                    vmColumns.Add(new KeyValuePair<string, string>("ConfigurationTemplateStatus", ((int)vmSummaryRow.BackupSettingsSummary.CmcConfigurationTemplateStatus).ToString()));
                    // A missing assignment date becomes an empty string, not null, and the date is
                    // formatted without conversion to universal time.
                    vmColumns.Add(new KeyValuePair<string, string>("LastAttemptedTemplateAssignmentDate", vmSummaryRow.BackupSettingsSummary.LastAttemptedTemplateAssignmentDate?.ToString(Settings.DateFormat, CultureInfo.InvariantCulture) ?? string.Empty));
                    vmColumns.Add(new KeyValuePair<string, string>("CdpEnabled", Convert.ToInt32(vmSummaryRow.BackupSettingsSummary.CdpEnabled).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("CdpFrequency", Convert.ToInt32(vmSummaryRow.BackupSettingsSummary.CdpFrequency).ToString()));

                    vmColumns.Add(new KeyValuePair<string, string>("ReplicationActive", Convert.ToInt32(vmSummaryRow.BackupSettingsSummary.ReplicationActive).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("ReplicationEnabled", Convert.ToInt32(vmSummaryRow.BackupSettingsSummary.ReplicationEnabled).ToString()));
                    vmColumns.Add(new KeyValuePair<string, string>("ReplicationTargetHostId", vmSummaryRow.BackupSettingsSummary.ReplicationTargetHostId));

                    builder.AddRow(vmKeys, vmColumns);
                }
            }
            // Replication rows are emitted only when the replication summary provider returned
            // any. Each row is keyed like a VM row, by ClusterId and VirtualMachineSystemId.
            if (vmReplicationSummaryRows.Any())
            {
                builder.AddTable("replication_summary");
                foreach (var vmReplicationSummaryRow in vmReplicationSummaryRows)
                {
                    // Uses the same composite key as the virtual_machine table, so rows in both
                    // tables can be joined on these two columns.
                    List<string> vmReplicationKeys = new List<string>() { vmReplicationSummaryRow.ClusterId, vmReplicationSummaryRow.VirtualMachineSystemId };
                    List<KeyValuePair<string, string>> vmReplicationColumns = new List<KeyValuePair<string, string>>();
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("ClusterId", vmReplicationSummaryRow.ClusterId));
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("VirtualMachineSystemId", vmReplicationSummaryRow.VirtualMachineSystemId));
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("ReplicationAosUsername", vmReplicationSummaryRow.ReplicationAosUsername));
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("LastReplicationJobId", vmReplicationSummaryRow.LastReplicationJobId));
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("LastReplicationResult", Convert.ToInt32(vmReplicationSummaryRow.LastReplicationResult).ToString()));
                    // Replication times are formatted as stored. A null time becomes an empty
                    // string rather than a null column value.
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("LastReplicationTime", vmReplicationSummaryRow.LastReplicationTime?.ToString(Settings.DateFormat, CultureInfo.InvariantCulture) ?? string.Empty));
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("LastSuccessfulReplicationTime", vmReplicationSummaryRow.LastSuccessfulReplicationTime?.ToString(Settings.DateFormat, CultureInfo.InvariantCulture) ?? string.Empty));
                    vmReplicationColumns.Add(new KeyValuePair<string, string>("LastReplicationHostName", vmReplicationSummaryRow.ReplicationTargetHostDisplayName));
                    builder.AddRow(vmReplicationKeys, vmReplicationColumns);
                }
            }

            // The returned data holds the tables in the order they were added above.
            return builder.DatabaseData;
        }

        #endregion
    }
}
