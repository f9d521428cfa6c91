/*
 * Translates between backup-history domain objects and flat maps keyed by Schema column names, in
 * both directions. The write builders return Dictionary<string, object> maps: enums become ints,
 * times become UTC, and nested data becomes JSON text. The read helpers take a DataRow and an
 * IDatabase, convert stored times back to local time, and parse enums and JSON back into
 * summaries. The archived-job builders choose column groups from the job's operation type, its
 * result and a list of offsite slot numbers. In those builders a DateTime.MinValue time leaves its
 * column out, while null sends a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.OffsiteBackupLocation;
using Lannoto.Contracts.Data.SandboxRestore;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using JetBrains.Annotations;
using ArchivedJob = Lannoto.Contracts.Data.Jobs.ArchivedJob;
using HistoryActiveInstantBoot = Lannoto.Vmb.SharedContracts.Data.InstantBoot.ActiveInstantBoot;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using InfrastructureSummary = Lannoto.Contracts.Data.HostManagement.InfrastructureSummary;
using SchedulePromise = Lannoto.Contracts.Data.HostManagement.SchedulePromise;
using VirtualMachineSummary = Lannoto.Contracts.Data.HostManagement.VirtualMachineSummary;
using VirtualMachineSummaryBackup = Lannoto.Contracts.Data.HostManagement.VirtualMachineSummaryBackup;
using UnconfiguredVirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.UnconfiguredVirtualMachine;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using VirtualMachineType = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineType;

namespace Lannoto.Providers.History.Summary.Helpers
{
    /// <summary>
    /// Static, so ToSchedulePromise can extend DataRow. The class has no fields: each result
    /// depends only on the arguments and the row being read. Only
    /// VirtualMachineSummaryValuesNextOffsiteCopyTime changes a dictionary owned by the caller.
    /// </summary>
    public static class Map
    {

        /**
         * <summary>
         * RESTORE and VERIFICATION DATETIME
         * <para> Get the correct restore or verification schedule time, </para>
         * <para> parameters are restoreScheduleTime, verificationScheduleTime and lastVerificationScheduleTime </para>
         * <para> lastVerificationScheduleTime = false, It will be the correct time for the next restore schedule</para>
         * <para> lastVerificationScheduleTime = true, It will be the correct time for the next verification schedule</para>
         * </summary>
         * <returns> return the correct time for the next restore or verification or null otherwise </returns>
         */
        [CanBeNull] public static DateTime? GetCorrectVerificationScheduleTime(DateTime? restoreScheduleTime,
            DateTime? verificationScheduleTime, bool lastVerificationScheduleTime)
        {
            // The whole choice sits in one try, so the catch below covers every branch.
            try
            {
                // With neither time set there is nothing to choose from, so the result is null
                // whatever lastVerificationScheduleTime says.
                if ((!restoreScheduleTime.HasValue) && (!verificationScheduleTime.HasValue) ||
                    (!restoreScheduleTime.HasValue && !verificationScheduleTime.HasValue))
                    return null;

                // Only the restore time is set, so it is returned as-is. The flag only matters
                // once both sides have values.
                if ((restoreScheduleTime.HasValue && !verificationScheduleTime.HasValue) ||
                    (restoreScheduleTime.HasValue) && (!verificationScheduleTime.HasValue))
                    return restoreScheduleTime;

                // Mirror of the case above: a lone verification time is returned unchanged.
                if ((!restoreScheduleTime.HasValue && verificationScheduleTime.HasValue) ||
                    (!restoreScheduleTime.HasValue) && (verificationScheduleTime.HasValue))
                    return verificationScheduleTime;


                // Both arguments are known to have values here, so GetValueOrDefault only unwraps
                // them for comparison. The return statements still hand back the original nullable
                // arguments, not these locals.
                DateTime restoreSchedule = restoreScheduleTime.GetValueOrDefault();
                DateTime verificationSchedule = verificationScheduleTime.GetValueOrDefault();

                // Flag true picks the later time. For example, restore 10:00 and verification
                // 12:00 give 12:00. On a tie, restore > verification is false, so the verification
                // time is returned.
                if (lastVerificationScheduleTime)
                    return restoreSchedule > verificationSchedule ? restoreScheduleTime : verificationScheduleTime;

                // Flag false picks the earlier time, so the same inputs give 10:00. A tie again
                // falls to the verification time, because restore < verification is false.
                return restoreSchedule < verificationSchedule ? restoreScheduleTime : verificationScheduleTime;
            }
            catch
            {
                // Any exception ends as null, the same answer as having no times at all, so a
                // caller cannot tell the two cases apart from the return value.
                return null;
            }
        }

        /// <summary>
        /// Builds the 20-entry column map for one instant-boot record. OriginalHostType,
        /// InstantBootType and RestoredHostOsType are stored as int casts. ActiveInstantBoot reads
        /// them back through Enum.Parse, which accepts numeric text as well as member names.
        /// ErrorMessages is stored as JSON text from the project's JsonSerializer. LastUpdated is
        /// converted to UTC first.
        /// </summary>
        public static Dictionary<string, object> ActiveInstantBootValues(
            HistoryActiveInstantBoot activeInstantBoot)
        {
            // The collection initializer calls Add for each pair, so every Schema name used here
            // must be distinct. Two entries that resolve to the same column name would throw
            // ArgumentException while the map is being built.
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>
            {
                {Schema.ActiveInstantBoot.Id.Name, activeInstantBoot.Id},
                {Schema.ActiveInstantBoot.OriginalClusterId.Name, activeInstantBoot.OriginalClusterId},
                {Schema.ActiveInstantBoot.OriginalHostId.Name, activeInstantBoot.OriginalHostId},
                {Schema.ActiveInstantBoot.OriginalHostName.Name, activeInstantBoot.OriginalHostName},
                {Schema.ActiveInstantBoot.OriginalHostType.Name, (int) activeInstantBoot.OriginalHostType},
                {Schema.ActiveInstantBoot.OriginalHostLabel.Name, activeInstantBoot.OriginalHostLabel},
                {Schema.ActiveInstantBoot.InstantBootType.Name, (int) activeInstantBoot.InstantBootType},
                {Schema.ActiveInstantBoot.OriginalVmSystemId.Name, activeInstantBoot.OriginalVmSystemId},
                {Schema.ActiveInstantBoot.OriginalVmName.Name, activeInstantBoot.OriginalVirtualMachineName},
                {Schema.ActiveInstantBoot.RestoredHostId.Name, activeInstantBoot.RestoredHostId},
                {Schema.ActiveInstantBoot.RestoredHostName.Name, activeInstantBoot.RestoredHostName},
                {Schema.ActiveInstantBoot.RestoredHostAddress.Name, activeInstantBoot.RestoredHostAddress},
                {Schema.ActiveInstantBoot.RestoredHostAuthToken.Name, activeInstantBoot.RestoredHostAuthToken},
                {Schema.ActiveInstantBoot.RestoredHostOsType.Name, (int) activeInstantBoot.RestoredHostOsType},
                {Schema.ActiveInstantBoot.RestoredVmName.Name, activeInstantBoot.RestoredVirtualMachineName},
                {Schema.ActiveInstantBoot.RestoredMainRestorePath.Name, activeInstantBoot.RestoredMainRestorePath},
                {Schema.ActiveInstantBoot.RestoredVhdRestorePath.Name, activeInstantBoot.RestoredVhdRestorePath},
                {Schema.ActiveInstantBoot.RestoredDatastoreName.Name, activeInstantBoot.RestoredDatastoreName},
                {
                    Schema.ActiveInstantBoot.ErrorMessages.Name,
                    new JsonSerializer().Serialize(activeInstantBoot.ErrorMessages)
                },
                {Schema.ActiveInstantBoot.LastUpdated.Name, activeInstantBoot.LastUpdated.ToUniversalTime()}
            };

            return updateInstructions;
        }

        /// <summary>
        /// Column map for a configured VM, built from a host and a discovered VM. It always has 15
        /// entries: 12 identity and status fields, plus the three schedule times. Each time key is
        /// present even when its argument is null. Host fields come from host and VM fields from
        /// virtualMachine. The configured flag comes from the caller, not from either object.
        /// </summary>
        public static Dictionary<string, object> VirtualMachineSummaryValues(IHost host,
            IVirtualMachineDiscoveryIdentifier virtualMachine, DateTime? nextBackupTime, DateTime? nextOffsiteCopyTime,
            DateTime? nextVerificationTime, bool configured)
        {
            // HostType and VirtualMachineType are written as int casts. HostRemoved is copied from
            // the host, so each VM row built here carries the host's removal flag as it stands at
            // call time.
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>
            {
                {Schema.ConfiguredVirtualMachine.ClusterId.Name, host.ClusterId},
                {Schema.ConfiguredVirtualMachine.HostId.Name, host.ID},
                {Schema.ConfiguredVirtualMachine.HostType.Name, (int) host.HostType},
                {Schema.ConfiguredVirtualMachine.HostName.Name, host.HostName},
                {Schema.ConfiguredVirtualMachine.HostLabel.Name, host.HostLabel},
                {Schema.ConfiguredVirtualMachine.HostAddress.Name, host.HostAddress},
                {Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.Name, virtualMachine.VirtualMachineSystemId},
                {Schema.ConfiguredVirtualMachine.VirtualMachineType.Name, (int) virtualMachine.VirtualMachineType},
                {Schema.ConfiguredVirtualMachine.VirtualMachineId.Name, virtualMachine.ID},
                {Schema.ConfiguredVirtualMachine.VirtualMachineName.Name, virtualMachine.VirtualMachineName},
                {Schema.ConfiguredVirtualMachine.Configured.Name, configured},
                {Schema.ConfiguredVirtualMachine.HostRemoved.Name, host.Removed}
            };

            // A set time is converted to UTC; a DateTime of Kind Unspecified is treated as local
            // by ToUniversalTime. A null time still adds the key, with an empty string as its
            // value, so the column is part of the update instead of being skipped.
            if (nextBackupTime.HasValue)
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name,
                    nextBackupTime.Value.ToUniversalTime());
            else
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name, string.Empty);

            // Same rule for the next offsite copy time: a set value goes out as UTC, and null goes
            // out as the empty-string placeholder.
            if (nextOffsiteCopyTime.HasValue)
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name,
                    nextOffsiteCopyTime.Value.ToUniversalTime());
            else
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name, string.Empty);

            // Same rule for the next verification time. For example, 14:00 local at UTC+2 goes out
            // as 12:00 UTC, and Summary turns it back into 14:00 local on read.
            if (nextVerificationTime.HasValue)
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name,
                    nextVerificationTime.Value.ToUniversalTime());
            else
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name, string.Empty);

            return updateInstructions;
        }

        /// <summary>
        /// Narrow map that refreshes only host identity and the VM display name, 6 keys in all. It
        /// has no ClusterId, VM ids, schedule times or HostRemoved, so none of those columns are
        /// part of this update.
        /// </summary>
        public static Dictionary<string, object> VirtualMachineSummaryValuesHostDetailsAndVirtualMachineName(IHost host,
            IVirtualMachineDiscoveryIdentifier virtualMachine)
        {
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>
            {
                {Schema.ConfiguredVirtualMachine.HostId.Name, host.ID},
                {Schema.ConfiguredVirtualMachine.HostType.Name, (int) host.HostType},
                {Schema.ConfiguredVirtualMachine.HostName.Name, host.HostName},
                {Schema.ConfiguredVirtualMachine.HostLabel.Name, host.HostLabel},
                {Schema.ConfiguredVirtualMachine.HostAddress.Name, host.HostAddress},
                {Schema.ConfiguredVirtualMachine.VirtualMachineName.Name, virtualMachine.VirtualMachineName}
            };

            return updateInstructions;
        }

        /// <summary>
        /// Single-key map for NextBackupTime: UTC when set, empty-string placeholder when null. The
        /// result is never an empty dictionary.
        /// </summary>
        public static Dictionary<string, object> VirtualMachineSummaryValuesNextBackupTime(DateTime? nextBackupTime)
        {
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>();

            if (nextBackupTime.HasValue)
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name,
                    nextBackupTime.Value.ToUniversalTime());
            else
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name,
                    string.Empty);

            return updateInstructions;
        }

        /// <summary>
        /// Unlike the other builders, this one writes into a dictionary the caller already owns and
        /// returns nothing. That lets it be layered onto a map from another builder. The flag
        /// decides what happens when NextOffsiteCopyTime is already present in that map.
        /// </summary>
        public static void VirtualMachineSummaryValuesNextOffsiteCopyTime(
            Dictionary<string, object> updateInstructions, DateTime? nextOffsiteCopyTime,
            bool setRecordShouldAppearOnlyOnce = false)
        {
            // A local function that captures updateInstructions and the flag, so both branches
            // below follow the same duplicate rule.
            void AddOrUpdateInstruction(string key, object value)
            {
                // Strict mode: Dictionary.Add throws ArgumentException if the key already exists.
                // That happens, for instance, when the map came from VirtualMachineSummaryValues,
                // which always includes NextOffsiteCopyTime.
                if (setRecordShouldAppearOnlyOnce)
                {
                    updateInstructions.Add(key, value);
                    return;
                }

                // Default mode: the indexer inserts or silently replaces, so this call's value
                // wins over any earlier one for the column.
                updateInstructions[key] = value;
            }

            // A set time goes in as UTC and null as the empty-string placeholder, both through the
            // add-or-replace rule above.
            if (nextOffsiteCopyTime.HasValue)
                AddOrUpdateInstruction(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name,
                    nextOffsiteCopyTime.Value.ToUniversalTime());
            else
                AddOrUpdateInstruction(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name, string.Empty);
        }

        /// <summary>
        /// Builds the update that assigns an offsite pool id to the first or second offsite slot.
        /// The pool id is passed through unchanged, null included. With
        /// clearAllOtherOffsiteRelatedFields, the chosen slot's 20 result and schedule columns are
        /// also set to null. The other slot's columns never appear in the map.
        /// </summary>
        public static Dictionary<string, object> OffsiteBackupLocationPoolId(OffsiteBackupLocationNumber offsiteBackupLocationNumber, string offsiteLocationBackupLocationPoolId, bool clearAllOtherOffsiteRelatedFields)
        {
            var updateInstructions = new Dictionary<string, object>();

            // Only First and Second are handled. Any other value, including an undefined integer
            // cast to the enum, reaches default and throws before anything is returned.
            switch (offsiteBackupLocationNumber)
            {
                case OffsiteBackupLocationNumber.First:
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.Name,
                        offsiteLocationBackupLocationPoolId);
                    // The first slot's reset list covers both the successful and attempted
                    // variants of duration, location, both transfer sizes, time and the two
                    // source/latest sizes. It also covers warnings, result, info, total size, job
                    // id and the last schedule time.
                    if (clearAllOtherOffsiteRelatedFields)
                    {
                        // Values here are real nulls rather than the empty strings used by the
                        // schedule-time builders, so whatever applies the map receives null for
                        // each of these columns.
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyDuration.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyDuration.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyLocation.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyLocation.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyOriginalTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyOriginalTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyProcessedTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyProcessedTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTime.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyResult.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyInfo.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalOffsiteCopySize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalVmSourceSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalLatestSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalVmSourceSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalLatestSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name, null);
                    }
                    break;
                case OffsiteBackupLocationNumber.Second:
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.Name,
                        offsiteLocationBackupLocationPoolId);
                    // The same 20-column reset, using the Second-prefixed column names.
                    // NextOffsiteCopyTime is shared by both slots and is not touched by either
                    // branch.
                    if (clearAllOtherOffsiteRelatedFields)
                    {
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyLocation.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyLocation.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalVmSourceSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalLatestSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalLatestSize.Name, null);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name, null);
                    }
                    break;
                default:
                    // The message embeds the enum value by string concatenation, so an undefined
                    // value 5 prints as the number 5 at the end of the text.
                    throw new Exception("Unable to handle an offsiteBackupLocation of type " + offsiteBackupLocationNumber);
            }

            return updateInstructions;
        }

        /// <summary>
        /// Single-key counterpart of VirtualMachineSummaryValuesNextBackupTime, for
        /// NextVerificationTime, with the same UTC-or-empty-string rule.
        /// </summary>
        public static Dictionary<string, object> VirtualMachineSummaryValuesNextVerificationTime(
            DateTime? nextVerificationTime)
        {
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>();

            if (nextVerificationTime.HasValue)
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name,
                    nextVerificationTime.Value.ToUniversalTime());
            else
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name,
                    string.Empty);

            return updateInstructions;
        }

        /// <summary>
        /// One-key map that sets only HostRemoved, for when a host's removal state changes and no
        /// other column should be part of the update.
        /// </summary>
        public static Dictionary<string, object> VirtualMachineSummaryValuesHostRemoved(
            bool removed)
        {
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>
            {
                {Schema.ConfiguredVirtualMachine.HostRemoved.Name, removed}
            };

            return updateInstructions;
        }

        /// <summary>
        /// Column map for an unconfigured VM, 12 entries. Most values are taken from the object.
        /// Configured and MarkedForDeletion come from the two parameters, while HostRemoved is
        /// copied from the object. HostType and VirtualMachineType go out as int casts.
        /// </summary>
        public static Dictionary<string, object> UnconfiguredVirtualMachineValues(
            UnconfiguredVirtualMachine unconfiguredVirtualMachine, bool configured, bool markedForDeletion)
        {
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>
            {
                {Schema.UnconfiguredVirtualMachine.ClusterId.Name, unconfiguredVirtualMachine.ClusterId},
                {Schema.UnconfiguredVirtualMachine.HostId.Name, unconfiguredVirtualMachine.HostId},
                {Schema.UnconfiguredVirtualMachine.HostType.Name, (int) unconfiguredVirtualMachine.HostType},
                {Schema.UnconfiguredVirtualMachine.HostName.Name, unconfiguredVirtualMachine.HostName},
                {Schema.UnconfiguredVirtualMachine.HostLabel.Name, unconfiguredVirtualMachine.HostLabel},
                {Schema.UnconfiguredVirtualMachine.HostAddress.Name, unconfiguredVirtualMachine.HostAddress},
                {
                    Schema.UnconfiguredVirtualMachine.VirtualMachineSystemId.Name,
                    unconfiguredVirtualMachine.VirtualMachineSystemId
                },
                {
                    Schema.UnconfiguredVirtualMachine.VirtualMachineType.Name,
                    (int) unconfiguredVirtualMachine.VirtualMachineType
                },
                {
                    Schema.UnconfiguredVirtualMachine.VirtualMachineName.Name,
                    unconfiguredVirtualMachine.VirtualMachineName
                },
                {Schema.UnconfiguredVirtualMachine.Configured.Name, configured},
                {Schema.UnconfiguredVirtualMachine.MarkedForDeletion.Name, markedForDeletion},
                {Schema.UnconfiguredVirtualMachine.HostRemoved.Name, unconfiguredVirtualMachine.HostRemoved}
            };

            return updateInstructions;
        }

        /// <summary>
        /// Column map for one infrastructure node, 10 entries. NodeType, Platform and Status are
        /// stored as ints, and LastUpdated as UTC. MigratedClusterId is read by Infrastructure but
        /// is not written here.
        /// </summary>
        public static Dictionary<string, object> InfrastructureValues(InfrastructureSummary infrastructureSummary)
        {
            // A null, empty or whitespace-only HostId is written as an empty string, and
            // Infrastructure turns an empty value back into null. So both null and "  " come back
            // as null, while a real id round-trips unchanged.
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>
            {

                {Schema.InfrastructureSummary.Id.Name, infrastructureSummary.Id},
                {Schema.InfrastructureSummary.ClusterId.Name, infrastructureSummary.ClusterId},
                {
                    Schema.InfrastructureSummary.HostId.Name,
                    string.IsNullOrWhiteSpace(infrastructureSummary.HostId) ? string.Empty : infrastructureSummary.HostId
                },
                {Schema.InfrastructureSummary.Label.Name, infrastructureSummary.Label},
                {Schema.InfrastructureSummary.LastUpdated.Name, infrastructureSummary.LastUpdated.ToUniversalTime()},
                {Schema.InfrastructureSummary.NodeType.Name, (int) infrastructureSummary.NodeType},
                {Schema.InfrastructureSummary.ParentId.Name, infrastructureSummary.ParentId},
                {Schema.InfrastructureSummary.Platform.Name, (int) infrastructureSummary.Platform},
                {Schema.InfrastructureSummary.Status.Name, (int) infrastructureSummary.Status},
                {Schema.InfrastructureSummary.Configured.Name, infrastructureSummary.Configured}
            };

            return updateInstructions;
        }

        /// <summary>
        /// Builds the configured-VM update after a job is archived. Schedule columns come first,
        /// each left out when its argument is DateTime.MinValue. Job-result columns follow for
        /// backup, offsite or verification jobs, depending on archivedJob.JobType. Last* success
        /// columns are added only when JobResult is Success. Job id, result, info and
        /// LastAttempted* are added for every outcome. Keys go in through Add, except
        /// ImmutableExpiryDate in the second slot.
        /// </summary>
        internal static Dictionary<string, object> ArchivedJobValues(ArchivedJob archivedJob,
            DateTime? nextBackupTime, DateTime? nextOffsiteCopyTime, DateTime? nextVerificationTime,
            DateTime? lastBackupScheduleTime, DateTime? lastOffsiteCopyScheduleTime, DateTime? lastVerificationScheduleTime, List<OffsiteBackupLocationNumber> offsiteBackupLocationNumbers, bool isImmutable)
        {
            Dictionary<string, object> updateInstructions = new Dictionary<string, object>();

            // dateValue is a scratch copy of TimeStarted. dateTimeValue, dates and dateTime hold
            // its UTC form for the backup, offsite and verification branches respectively. Each
            // stays null when TimeStarted is missing, so that branch's time columns are written
            // with a null value rather than left out.
            DateTime? dateValue = null;
            DateTime? dateTimeValue = null;
            DateTime? dates = null;
            DateTime? dateTime = null;

            // The comparison is lifted: null != MinValue is true, so null enters and writes the
            // empty-string placeholder, while an explicit MinValue skips the column. For example,
            // MinValue leaves NextBackupTime out, null sends "", and 09:00 local sends its UTC
            // form.
            if (nextBackupTime != DateTime.MinValue)
            {
                if (nextBackupTime.HasValue)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name,
                        nextBackupTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name, string.Empty);
            }

            // Same three-way MinValue / null / value rule for NextVerificationTime.
            if (nextVerificationTime != DateTime.MinValue)
            {
                if (nextVerificationTime.HasValue)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name,
                        nextVerificationTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name,
                        string.Empty);
            }

            // Same rule for LastBackupScheduleTime. It is applied for every job type, not only
            // backups.
            if (lastBackupScheduleTime != DateTime.MinValue)
            {
                if (lastBackupScheduleTime.HasValue)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name,
                        lastBackupScheduleTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name,
                        string.Empty);
            }

            // Same rule for NextOffsiteCopyTime, also regardless of the job type.
            if (nextOffsiteCopyTime != DateTime.MinValue)
            {
                if (nextOffsiteCopyTime.HasValue)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name,
                        nextOffsiteCopyTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name, string.Empty);
            }

            // The last offsite schedule time is written only for offsite jobs, and only to the
            // slots named in the list. An empty list writes neither schedule column.
            if (archivedJob.JobType.OperationType == JobOperationType.OffsiteBackup)
            {
                // One lastOffsiteCopyScheduleTime feeds every listed slot, so a list of First and
                // Second writes the same value to both schedule columns. Listing the same number
                // twice hits Add with an existing key and throws ArgumentException.
                foreach (var offsiteBackupLocationNumber in offsiteBackupLocationNumbers)
                {
                    switch (offsiteBackupLocationNumber)
                    {
                        case Contracts.Data.Config.OffsiteBackupLocationNumber.First:
                            // MinValue skips only this slot's schedule column; the job columns
                            // further down are still written for the slot.
                            if (lastOffsiteCopyScheduleTime != DateTime.MinValue)
                            {
                                if (lastOffsiteCopyScheduleTime.HasValue)
                                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name,
                                        lastOffsiteCopyScheduleTime.Value.ToUniversalTime());
                                else
                                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name,
                                        string.Empty);
                            }
                            break;
                        // The second slot writes the Second-prefixed schedule column, with the
                        // same value and the same MinValue and null rules.
                        case Contracts.Data.Config.OffsiteBackupLocationNumber.Second:
                            if (lastOffsiteCopyScheduleTime != DateTime.MinValue)
                            {
                                if (lastOffsiteCopyScheduleTime.HasValue)
                                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name,
                                        lastOffsiteCopyScheduleTime.Value.ToUniversalTime());
                                else
                                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name,
                                        string.Empty);
                            }
                            break;
                        default:
                            // Reached for any number other than First or Second. The method then
                            // throws and returns nothing, even though keys were already added to
                            // the local map.
                            throw new Exception("Unable to set LastOffsiteCopySchedule in ConfiguredVirtualMachine because the offsite backup location type was not provided");
                    }
                }
            }

            // LastVerificationScheduleTime follows the same MinValue and null rule and is written
            // for every job type.
            if (lastVerificationScheduleTime != DateTime.MinValue)
            {
                if (lastVerificationScheduleTime.HasValue)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name,
                        lastVerificationScheduleTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name,
                        string.Empty);
            }

            // Backup and CdpBackup share this branch, which fills the primary backup columns from
            // OperationResult and the source location.
            if (archivedJob.JobType.OperationType == JobOperationType.Backup ||
                archivedJob.JobType.OperationType == JobOperationType.CdpBackup)
            {
                // A missing TimeStarted leaves dateTimeValue null, so both LastBackupTime and
                // LastAttemptedBackupTime are sent as null.
                if (archivedJob.OperationResult.TimeStarted.HasValue)
                {
                    dateValue = archivedJob.OperationResult.TimeStarted.Value;
                    dateTimeValue = dateValue.Value.ToUniversalTime();
                }

                // Job id, numeric result and warning flag are written for every outcome, so a
                // failed job still replaces the stored last result for this VM.
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupJobId.Name, archivedJob.JobId);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupResult.Name,
                    (int) archivedJob.OperationResult.JobResult);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupHasWarnings.Name,
                    archivedJob.OperationResult.HasWarnings);

                // Any result other than Success leaves out this whole group of last-good-backup
                // keys: time, location, sizes and duration.
                if (archivedJob.OperationResult.JobResult == BaseResult.Success)
                {
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupTime.Name, dateTimeValue);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupLocation.Name,
                        archivedJob.SourceBackupLocationDetails);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalBackupSize.Name,
                        archivedJob.OperationResult.TotalSize);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupOriginalTransferSize.Name,
                        archivedJob.OperationResult.OriginalSizeProcessed);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupProcessedTransferSize.Name,
                        archivedJob.OperationResult.TreatedSizeProcessed);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupDuration.Name,
                        archivedJob.OperationResult.TotalDuration);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name,
                        archivedJob.OperationResult.TotalVmSourceSize);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name,
                        archivedJob.OperationResult.TotalLatestSize);
                    // Archived backups always mark the last good backup as not interim.
                    // ArchivedJobValuesCdp instead writes its isInterim argument.
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name,
                        false);
                }

                // LastBackupInfo holds JSON for a LastOperationInfo that carries only the job id.
                // Summary parses it back and falls back to an empty object when the text is empty
                // or cannot be parsed.
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupInfo.Name,
                    new JsonSerializer().Serialize(new LastOperationInfo {JobId = archivedJob.JobId}));

                // The attempted columns mirror the success ones but are written regardless of
                // result, so they always describe this job.
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTime.Name,
                    dateTimeValue);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupLocation.Name,
                    archivedJob.SourceBackupLocationDetails);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name,
                    archivedJob.OperationResult.OriginalSizeProcessed);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name,
                    archivedJob.OperationResult.TreatedSizeProcessed);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name,
                    archivedJob.OperationResult.TotalDuration);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name,
                    archivedJob.OperationResult.TotalVmSourceSize);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name,
                    archivedJob.OperationResult.TotalLatestSize);
            }

            // Offsite jobs take their start time into dates. Then, for each listed slot, they
            // write the same job-id, result and warning keys, success-only group and attempted
            // group as backups. The location used is DestinationBackupLocationDetails rather than
            // the source.
            if (archivedJob.JobType.OperationType == JobOperationType.OffsiteBackup)
            {
                if (archivedJob.OperationResult.TimeStarted.HasValue)
                {
                    dateValue = archivedJob.OperationResult.TimeStarted.Value;
                    dates = dateValue.Value.ToUniversalTime();
                }

                // Each listed slot receives the same job figures, so listing First and Second
                // makes one archived job fill both slots' columns.
                foreach (var offsiteBackupLocationNumber in offsiteBackupLocationNumbers)
                {
                    switch (offsiteBackupLocationNumber)
                    {
                        case Contracts.Data.Config.OffsiteBackupLocationNumber.First:
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name,
                                archivedJob.JobId);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyResult.Name,
                                (int)archivedJob.OperationResult.JobResult);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name,
                                archivedJob.OperationResult.HasWarnings);
                            // On success the first slot records the copy time, destination, total
                            // size, both transfer sizes, duration and the source and latest sizes.
                            if (archivedJob.OperationResult.JobResult == BaseResult.Success)
                            {
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTime.Name, dates);
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyLocation.Name,
                                    archivedJob.DestinationBackupLocationDetails);
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalOffsiteCopySize.Name,
                                    archivedJob.OperationResult.TotalSize);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyOriginalTransferSize.Name,
                                    archivedJob.OperationResult.OriginalSizeProcessed);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyProcessedTransferSize.Name,
                                    archivedJob.OperationResult.TreatedSizeProcessed);
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyDuration.Name,
                                    archivedJob.OperationResult.TotalDuration);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalVmSourceSize.Name,
                                    archivedJob.OperationResult.TotalVmSourceSize);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalLatestSize.Name,
                                    archivedJob.OperationResult.TotalLatestSize);

                                // With isImmutable, ImmutableExpiryDate is added through Add,
                                // which throws if the key already exists. That can happen when
                                // Second came earlier in the list with a successful job. With
                                // First listed before Second, the Second branch's indexer later
                                // just rewrites the value.
                                if (isImmutable)
                                {
                                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name,
                                        archivedJob.ImmutableExpiryDate);
                                }
                            }

                            // The info JSON and the attempted columns follow for every result, as
                            // in the backup branch.
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyInfo.Name,
                                new JsonSerializer().Serialize(new LastOperationInfo {JobId = archivedJob.JobId}));

                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name,
                                dates);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyLocation.Name,
                                archivedJob.DestinationBackupLocationDetails);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyOriginalTransferSize.Name,
                                archivedJob.OperationResult.OriginalSizeProcessed);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyProcessedTransferSize.Name,
                                archivedJob.OperationResult.TreatedSizeProcessed);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyDuration.Name,
                                archivedJob.OperationResult.TotalDuration);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalVmSourceSize.Name,
                                archivedJob.OperationResult.TotalVmSourceSize);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalLatestSize.Name,
                                archivedJob.OperationResult.TotalLatestSize);
                            break;

                        // The second slot runs the same sequence against the Second-prefixed
                        // columns, using the same dates value and destination details.
                        case Contracts.Data.Config.OffsiteBackupLocationNumber.Second:
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name,
                                archivedJob.JobId);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name,
                                (int)archivedJob.OperationResult.JobResult);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name,
                                archivedJob.OperationResult.HasWarnings);
                            if (archivedJob.OperationResult.JobResult == BaseResult.Success)
                            {
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name, dates);
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyLocation.Name,
                                    archivedJob.DestinationBackupLocationDetails);
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name,
                                    archivedJob.OperationResult.TotalSize);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name,
                                    archivedJob.OperationResult.OriginalSizeProcessed);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name,
                                    archivedJob.OperationResult.TreatedSizeProcessed);
                                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name,
                                    archivedJob.OperationResult.TotalDuration);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalVmSourceSize.Name,
                                    archivedJob.OperationResult.TotalVmSourceSize);
                                updateInstructions.Add(
                                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalLatestSize.Name,
                                    archivedJob.OperationResult.TotalLatestSize);

                                // The indexer sets or replaces ImmutableExpiryDate, so when First
                                // already added it for this job, the same date is written again
                                // instead of throwing.
                                if (isImmutable)
                                {
                                    updateInstructions[Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name] =
                                        archivedJob.ImmutableExpiryDate;
                                }
                            }

                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name,
                                new JsonSerializer().Serialize(new LastOperationInfo {JobId = archivedJob.JobId}));

                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name, dates);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyLocation.Name,
                                archivedJob.DestinationBackupLocationDetails);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name,
                                archivedJob.OperationResult.OriginalSizeProcessed);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize
                                    .Name,
                                archivedJob.OperationResult.TreatedSizeProcessed);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name,
                                archivedJob.OperationResult.TotalDuration);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.Name,
                                archivedJob.OperationResult.TotalVmSourceSize);
                            updateInstructions.Add(
                                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalLatestSize.Name,
                                archivedJob.OperationResult.TotalLatestSize);
                            break;
                        default:
                            // Default throws for any slot number other than First or Second, as in
                            // the schedule loop above. With an empty list neither loop runs, and
                            // no offsite job columns are written.
                            throw new Exception("Unable to map offsite archived job details because the offsite backup location type was not provided");
                    }
                }
            }

            // Verification results come from ReplicaVerification jobs, or from Replica and
            // ReplicaDr jobs whose sub-operation is Restore. Replica jobs with any other
            // sub-operation add nothing in this block.
            if (archivedJob.JobType.OperationType == JobOperationType.ReplicaVerification ||
                ((archivedJob.JobType.OperationType == JobOperationType.Replica ||
                  archivedJob.JobType.OperationType == JobOperationType.ReplicaDr) &&
                 archivedJob.JobType.SubOperationType == JobSubOperationType.Restore))
            {
                if (archivedJob.OperationResult.TimeStarted.HasValue)
                {
                    dateValue = archivedJob.OperationResult.TimeStarted.Value;
                    dateTime = dateValue.Value.ToUniversalTime();
                }

                // Only ReplicaVerification maps to SandboxRestoreType.Replica. The ternary sends
                // both Replica and ReplicaDr restores to SandboxRestoreType.ReplicaDR.
                SandboxRestoreType type = archivedJob.JobType.OperationType == JobOperationType.ReplicaVerification
                    ? SandboxRestoreType.Replica
                    : SandboxRestoreType.ReplicaDR;

                // Job id and result are written for every outcome. Unlike the backup and offsite
                // branches, no warnings column is written for verification.
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationJobId.Name, archivedJob.JobId);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationResult.Name,
                    (int) archivedJob.OperationResult.JobResult);

                // Success adds the verification type and time. The attempted pair below is written
                // whatever the outcome.
                if (archivedJob.OperationResult.JobResult == BaseResult.Success)
                {
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationType.Name, type);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationTime.Name,
                        dateTime);
                }


                // The attempted type and time always describe this job; with no TimeStarted, the
                // time value is null.
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedVerificationType.Name, type);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name,
                    dateTime);
            }

            // A job type that matches none of the branches returns only the schedule columns. If
            // every time argument was MinValue, that map is empty.
            return updateInstructions;
        }

        /// <summary>
        /// CDP variant of ArchivedJobValues. The job figures arrive as separate arguments instead
        /// of an ArchivedJob, and the offsite slot is a single value, not a list. There are no
        /// schedule or location columns. timeStarted is non-nullable, so every time column gets a
        /// real UTC value. Operation types other than Backup, CdpBackup and OffsiteBackup yield an
        /// empty dictionary.
        /// </summary>
        internal static Dictionary<string, object> ArchivedJobValuesCdp(string jobId,
            JobOperationType operationType,
            BaseResult jobResult,
            bool hasWarnings,
            DateTime timeStarted,
            long totalLatestSize,
            long totalSize,
            long originalSizeProcessed,
            long treatedSizeProcessed,
            long totalVmSourceSize,
            long totalDuration,
            bool isInterim,
            OffsiteBackupLocationNumber offsiteBackupLocationNumber)
        {
            var updateInstructions = new Dictionary<string, object>();

            // Backup and CdpBackup fill the same primary backup columns. For these types,
            // offsiteBackupLocationNumber is not examined at all.
            if (operationType == JobOperationType.Backup || operationType == JobOperationType.CdpBackup)
            {                
                // Converted once and reused for the success and attempted times, so both columns
                // carry the same instant.
                var timeStartedForDb = timeStarted.ToUniversalTime();

                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupJobId.Name, jobId);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupResult.Name, (int)jobResult);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupHasWarnings.Name, hasWarnings);

                // Only Success adds the last-good-backup group; any other result leaves those keys
                // out.
                if (jobResult == BaseResult.Success) //successful
                {
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupTime.Name, timeStartedForDb);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalBackupSize.Name, totalSize);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupOriginalTransferSize.Name, originalSizeProcessed);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupProcessedTransferSize.Name, treatedSizeProcessed);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupDuration.Name, totalDuration);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name, totalVmSourceSize);
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name, totalLatestSize);
                    // isInterim is written as given, unlike ArchivedJobValues, which always writes
                    // false.
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name, isInterim);
                }

                // The same LastOperationInfo JSON shape as the archived path, so Summary reads
                // rows written by either method the same way.
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupInfo.Name, new JsonSerializer().Serialize(new LastOperationInfo { JobId = jobId }));

                // Attempted columns are written for every outcome. Unlike the archived path, there
                // is no attempted location key here.
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTime.Name, timeStartedForDb);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name, originalSizeProcessed);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name, treatedSizeProcessed);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name, totalDuration);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name, totalVmSourceSize);
                updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name, totalLatestSize);
            }

            // For offsite jobs, offsiteBackupLocationNumber picks which column set is filled.
            if (operationType == JobOperationType.OffsiteBackup)
            {                
                var timeStartedForDb = timeStarted.ToUniversalTime();

                switch (offsiteBackupLocationNumber)
                {
                    // The first slot uses the offsite columns without the Second prefix.
                    case OffsiteBackupLocationNumber.First:
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name, jobId);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyResult.Name, (int)jobResult);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name, hasWarnings);
                        // The success-only group for the first slot: time, total size, both
                        // transfer sizes, duration and the source and latest sizes.
                        if (jobResult == BaseResult.Success)
                        {
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTime.Name, timeStartedForDb);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalOffsiteCopySize.Name, totalSize);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyOriginalTransferSize.Name, originalSizeProcessed);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyProcessedTransferSize.Name, treatedSizeProcessed);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyDuration.Name, totalDuration);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalVmSourceSize.Name, totalVmSourceSize);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalLatestSize.Name, totalLatestSize);
                        }

                        // Info JSON and attempted columns for the first slot are written for every
                        // outcome.
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastOffsiteCopyInfo.Name, new JsonSerializer().Serialize(new LastOperationInfo { JobId = jobId }));

                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name, timeStartedForDb);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyOriginalTransferSize.Name, originalSizeProcessed);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyProcessedTransferSize.Name, treatedSizeProcessed);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyDuration.Name, totalDuration);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalVmSourceSize.Name, totalVmSourceSize);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalLatestSize.Name, totalLatestSize);
                        break;

                    // The second slot has the same shape, written against the Second-prefixed
                    // columns.
                    case OffsiteBackupLocationNumber.Second:
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name, jobId);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name, (int)jobResult);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name, hasWarnings);
                        if (jobResult == BaseResult.Success)
                        {
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name, timeStartedForDb);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name, totalSize);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name, originalSizeProcessed);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name, treatedSizeProcessed);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name, totalDuration);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalVmSourceSize.Name, totalVmSourceSize);
                            updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalLatestSize.Name, totalLatestSize);
                        }

                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name, new JsonSerializer().Serialize(new LastOperationInfo { JobId = jobId }));

                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name, timeStartedForDb);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name, originalSizeProcessed);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize.Name, treatedSizeProcessed);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name, totalDuration);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.Name, totalVmSourceSize);
                        updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalLatestSize.Name, totalLatestSize);
                        break;
                    default:
                        // Any slot other than First or Second throws, but only on this offsite
                        // path.
                        throw new Exception("Unable to map offsite archived cdp job details because the offsite backup location type was not provided");
                }
            }

            return updateInstructions;
        }

        /// <summary>
        /// In-progress variant: it writes only schedule columns, with no job id, result, size or
        /// info keys. Each time argument follows the same rules as in ArchivedJobValues. MinValue
        /// skips the column, null writes an empty string, and any other value is written as UTC.
        /// For offsite jobs, the last offsite schedule time goes to each listed slot.
        /// </summary>
        internal static Dictionary<string, object> ArchivedJobValuesInProgress(ArchivedJob archivedJob,
            DateTime? nextBackupTime, DateTime? nextOffsiteCopyTime, DateTime? nextVerificationTime,
            DateTime? lastBackupScheduleTime, DateTime? lastOffsiteCopyScheduleTime, DateTime? lastVerificationScheduleTime, List<OffsiteBackupLocationNumber> offsiteBackupLocationNumbers)
        {
            var updateInstructions = new Dictionary<string, object>();

            // != null here is the same test as HasValue in ArchivedJobValues, so the two methods
            // treat null identically.
            if (nextBackupTime != DateTime.MinValue)
            {
                if (nextBackupTime != null)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name,
                        nextBackupTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextBackupTime.Name, string.Empty);
            }

            if (nextOffsiteCopyTime != DateTime.MinValue)
            {
                if (nextOffsiteCopyTime != null)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name,
                        nextOffsiteCopyTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name, string.Empty);
            }

            // The same slot loop as ArchivedJobValues: a repeated number throws on Add, and an
            // empty list writes no offsite schedule column.
            if (archivedJob.JobType.OperationType == JobOperationType.OffsiteBackup)
            {
                foreach (var offsiteBackupLocationNumber in offsiteBackupLocationNumbers)
                {
                    switch (offsiteBackupLocationNumber)
                    {
                        case Contracts.Data.Config.OffsiteBackupLocationNumber.First:
                            if (lastOffsiteCopyScheduleTime != DateTime.MinValue)
                            {
                                if (lastOffsiteCopyScheduleTime != null)
                                    updateInstructions.Add(
                                        Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name,
                                        lastOffsiteCopyScheduleTime.Value.ToUniversalTime());
                                else
                                    updateInstructions.Add(
                                        Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name,
                                        string.Empty);
                            }
                            break;
                        case Contracts.Data.Config.OffsiteBackupLocationNumber.Second:
                            if (lastOffsiteCopyScheduleTime != DateTime.MinValue)
                            {
                                if (lastOffsiteCopyScheduleTime != null)
                                    updateInstructions.Add(
                                        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name,
                                        lastOffsiteCopyScheduleTime.Value.ToUniversalTime());
                                else
                                    updateInstructions.Add(
                                        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name,
                                        string.Empty);
                            }
                            break;
                        default:
                            // Thrown for any slot number other than First or Second, after earlier
                            // keys were already added to a map that is then discarded.
                            throw new Exception("Unable to map NextSecondOffsiteCopyTime because unable to handle the supplied offsite backup location number");
                    }
                }                
            }

            // The remaining schedule columns follow the same rules and do not depend on the job
            // type.
            if (nextVerificationTime != DateTime.MinValue)
            {
                if (nextVerificationTime != null)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name,
                        nextVerificationTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name, string.Empty);
            }

            if (lastBackupScheduleTime != DateTime.MinValue)
            {
                if (lastBackupScheduleTime != null)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name,
                        lastBackupScheduleTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name, string.Empty);
            }

            if (lastVerificationScheduleTime != DateTime.MinValue)
            {
                if (lastVerificationScheduleTime != null)
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name,
                        lastVerificationScheduleTime.Value.ToUniversalTime());
                else
                    updateInstructions.Add(Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name,
                        string.Empty);
            }

            return updateInstructions;
        }


        /// <summary>
        /// Reads only the VirtualMachineId column, as a string, and returns it unchanged.
        /// </summary>
        public static string ConfiguredSummaryDbId(DataRow row, IDatabase database)
        {
            return database.ParseDataRowMember<string>(row, Schema.ConfiguredVirtualMachine.VirtualMachineId.Name);
        }

        /// <summary>
        /// Reads both offsite pool id columns into one object, the read-side counterpart of what
        /// OffsiteBackupLocationPoolId writes.
        /// </summary>
        public static OffsiteBackupLocationsPoolId GetVirtualMachineSummaryOffsiteBackupLocationsPoolId(DataRow row,
            IDatabase database)
        {
            return new OffsiteBackupLocationsPoolId
            {
                FirstOffsiteBackupLocationPoolId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.Name),
                SecondOffsiteBackupLocationPoolId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.Name)
            };
        }

        /// <summary>
        /// Rebuilds a full VirtualMachineSummary from a configured-VM row. Time columns are read as
        /// nullable and converted from stored UTC to local; empty ones stay null. Scalar and enum
        /// columns go through ParseDataRowMember. The three LastOperationInfo JSON columns are
        /// parsed last, each falling back to an empty object.
        /// </summary>
        public static VirtualMachineSummary Summary(DataRow row, IDatabase database)
        {
            // The locals start as null, so any time column that reads back as null stays null
            // instead of being converted.
            DateTime? lastBackupTime = null;
            DateTime? lastBackupScheduleTime = null;
            DateTime? lastAttemptedBackupTime = null;
            DateTime? nextBackupTime = null;
            DateTime? lastOffsiteCopyTime = null;
            DateTime? lastOffsiteCopyScheduleTime = null;
            DateTime? lastAttemptedOffsiteCopyTime = null;
            DateTime? nextOffsiteCopyTime = null;
            DateTime? lastSecondOffsiteCopyTime = null;
            DateTime? lastSecondOffsiteCopyScheduleTime = null;
            DateTime? lastAttemptedSecondOffsiteCopyTime = null;
            DateTime? lastVerificationTime = null;
            DateTime? lastVerificationScheduleTime = null;
            DateTime? lastAttemptedVerificationTime = null;
            DateTime? nextVerificationTime = null;

            // The builders wrote these values as UTC, so ToLocalTime reverses that: 12:00 UTC
            // reads as 14:00 on a machine at UTC+2.
            DateTime? lastBackupTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastBackupTime.Name);
            if (lastBackupTimeSummaryValue.HasValue)
                lastBackupTime = lastBackupTimeSummaryValue.Value.ToLocalTime();

            DateTime? lastBackupScheduleTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name);
            if (lastBackupScheduleTimeSummaryValue.HasValue)
                lastBackupScheduleTime = lastBackupScheduleTimeSummaryValue.Value.ToLocalTime();

            var lastAttemptedBackupTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastAttemptedBackupTime.Name);
            if (lastAttemptedBackupTimeSummaryValue.HasValue)
                lastAttemptedBackupTime = lastAttemptedBackupTimeSummaryValue.Value.ToLocalTime();

            // NextBackupTime follows the same read-then-localise pattern.
            DateTime? nextBackupTimeNullableValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.NextBackupTime.Name);

            if (nextBackupTimeNullableValue.HasValue)
                nextBackupTime = nextBackupTimeNullableValue.Value.ToLocalTime();


            DateTime? lastOffsiteCopyTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastOffsiteCopyTime.Name);
            if (lastOffsiteCopyTimeSummaryValue.HasValue)
                lastOffsiteCopyTime = lastOffsiteCopyTimeSummaryValue.Value.ToLocalTime();

            DateTime? lastOffsiteCopyScheduleTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name);
            if (lastOffsiteCopyScheduleTimeSummaryValue.HasValue)
                lastOffsiteCopyScheduleTime = lastOffsiteCopyScheduleTimeSummaryValue.Value.ToLocalTime();

            DateTime? lastAttemptedOffsiteCopyTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name);
            if (lastAttemptedOffsiteCopyTimeSummaryValue.HasValue)
                lastAttemptedOffsiteCopyTime = lastAttemptedOffsiteCopyTimeSummaryValue.Value.ToLocalTime();

            // The next offsite copy time is localised the same way; there is no separate next time
            // for the second slot.
            DateTime? nextOffsiteCopyTimeNullableValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name);

            if (nextOffsiteCopyTimeNullableValue.HasValue)
                nextOffsiteCopyTime = nextOffsiteCopyTimeNullableValue.Value.ToLocalTime();


            // The second slot's last, schedule and attempted times are read into their own locals
            // the same way.
            DateTime? secondLastOffsiteCopyTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name);
            if (secondLastOffsiteCopyTimeSummaryValue.HasValue)
                lastSecondOffsiteCopyTime = secondLastOffsiteCopyTimeSummaryValue.Value.ToLocalTime();

            DateTime? secondLastOffsiteCopyScheduleTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name);
            if (secondLastOffsiteCopyScheduleTimeSummaryValue.HasValue)
                lastSecondOffsiteCopyScheduleTime = secondLastOffsiteCopyScheduleTimeSummaryValue.Value.ToLocalTime();

            DateTime? secondLastAttemptedOffsiteCopyTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name);
            if (secondLastAttemptedOffsiteCopyTimeSummaryValue.HasValue)
                lastAttemptedSecondOffsiteCopyTime =
                    secondLastAttemptedOffsiteCopyTimeSummaryValue.Value.ToLocalTime();


            // Verification times follow the same pattern, including the next verification time.
            DateTime? lastVerificationTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastVerificationTime.Name);
            if (lastVerificationTimeSummaryValue.HasValue)
                lastVerificationTime = lastVerificationTimeSummaryValue.Value.ToLocalTime();

            DateTime? lastVerificationScheduleTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name);
            if (lastVerificationScheduleTimeSummaryValue.HasValue)
                lastVerificationScheduleTime = lastVerificationScheduleTimeSummaryValue.Value.ToLocalTime();

            DateTime? lastAttemptedVerificationTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name);
            if (lastAttemptedVerificationTimeSummaryValue.HasValue)
                lastAttemptedVerificationTime = lastAttemptedVerificationTimeSummaryValue.Value.ToLocalTime();

            DateTime? nextVerificationTimeValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.NextVerificationTime.Name);
            if (nextVerificationTimeValue.HasValue)
                nextVerificationTime = nextVerificationTimeValue.Value.ToLocalTime();

            // In this initializer every member except the localised times is read straight from
            // the row. ImmutableExpiryDate is assigned as read, without ToLocalTime.
            var virtualMachineSummary = new VirtualMachineSummary
            {
                ClusterId = database.ParseDataRowMember<string>(row, Schema.ConfiguredVirtualMachine.ClusterId.Name),
                HostId = database.ParseDataRowMember<string>(row, Schema.ConfiguredVirtualMachine.HostId.Name),
                HostType = database.ParseDataRowMember<HostType>(row,
                    Schema.ConfiguredVirtualMachine.HostType.Name, true),
                HostName = database.ParseDataRowMember<string>(row, Schema.ConfiguredVirtualMachine.HostName.Name),
                HostLabel = database.ParseDataRowMember<string>(row, Schema.ConfiguredVirtualMachine.HostLabel.Name),
                HostAddress = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.HostAddress.Name),
                VirtualMachineId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.VirtualMachineId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.Name),
                VirtualMachineType = database.ParseDataRowMember<VirtualMachineType>(row,
                    Schema.ConfiguredVirtualMachine.VirtualMachineType.Name, true),
                VirtualMachineName = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.VirtualMachineName.Name),
                LastBackupJobId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupJobId.Name),
                LastBackupResult = database.ParseDataRowMember<BaseResult>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupResult.Name, true),
                LastBackupHasWarnings = database.ParseDataRowMember<bool>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupHasWarnings.Name),
                LastBackupTime = lastBackupTime,
                LastBackupScheduleTime = lastBackupScheduleTime,
                LastBackupLocation = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupLocation.Name),
                LastBackupTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name),
                LastBackupTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name),
                NextBackupTime = nextBackupTime,
                TotalBackupSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.TotalBackupSize.Name),
                LastBackupOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupOriginalTransferSize.Name),
                LastBackupProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupProcessedTransferSize.Name),
                LastBackupDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupDuration.Name),
                LastBackupIsInterim = database.ParseDataRowMember<bool>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name),
                LastAttemptedBackupTime = lastAttemptedBackupTime,
                LastAttemptedBackupLocation = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupLocation.Name),
                LastAttemptedBackupOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name),
                LastAttemptedBackupProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name),
                LastAttemptedBackupDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name),
                LastAttemptedBackupTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name),
                LastAttemptedBackupTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name),
                LastOffsiteCopyJobId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name),
                LastOffsiteCopyResult = database.ParseDataRowMember<BaseResult>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyResult.Name, true),
                LastOffsiteHasWarnings = database.ParseDataRowMember<bool>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name),
                LastOffsiteCopyTime = lastOffsiteCopyTime,
                LastOffsiteCopyLocation = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyLocation.Name),
                LastOffsiteCopyTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalVmSourceSize.Name),
                LastOffsiteCopyTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalLatestSize.Name),
                LastOffsiteCopyScheduleTime = lastOffsiteCopyScheduleTime,
                NextOffsiteCopyTime = nextOffsiteCopyTime,
                TotalOffsiteCopySize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.TotalOffsiteCopySize.Name),
                LastOffsiteCopyOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyOriginalTransferSize.Name),
                LastOffsiteCopyProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyProcessedTransferSize.Name),
                LastOffsiteCopyDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyDuration.Name),
                LastAttemptedOffsiteCopyTime = lastAttemptedOffsiteCopyTime,
                LastAttemptedOffsiteCopyLocation = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyLocation.Name),
                LastAttemptedOffsiteCopyOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyOriginalTransferSize.Name),
                LastAttemptedOffsiteCopyProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyProcessedTransferSize.Name),
                LastAttemptedOffsiteCopyDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyDuration.Name),
                LastAttemptedOffsiteCopyTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalVmSourceSize.Name),
                LastAttemptedOffsiteCopyTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalLatestSize.Name),
                FirstOffsiteBackupLocationPoolId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.Name),
                SecondOffsiteBackupLocationPoolId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.Name),
                LastSecondOffsiteCopyJobId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name),
                LastSecondOffsiteCopyResult = database.ParseDataRowMember<BaseResult>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name, true),
                LastSecondOffsiteHasWarnings = database.ParseDataRowMember<bool>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name),
                LastSecondOffsiteCopyTime = lastSecondOffsiteCopyTime,
                LastSecondOffsiteCopyLocation = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyLocation.Name),
                LastSecondOffsiteCopyTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalVmSourceSize.Name),
                LastSecondOffsiteCopyTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalLatestSize.Name),
                LastSecondOffsiteCopyScheduleTime = lastSecondOffsiteCopyScheduleTime,
                TotalSecondOffsiteCopySize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name),
                LastSecondOffsiteCopyOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name),
                LastSecondOffsiteCopyProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name),
                LastSecondOffsiteCopyDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name),
                LastAttemptedSecondOffsiteCopyTime = lastAttemptedSecondOffsiteCopyTime,
                LastAttemptedSecondOffsiteCopyLocation = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyLocation.Name),
                LastAttemptedSecondOffsiteCopyOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name),
                LastAttemptedSecondOffsiteCopyProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize.Name),
                LastAttemptedSecondOffsiteCopyDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name),
                LastAttemptedSecondOffsiteCopyTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.Name),
                LastAttemptedSecondOffsiteCopyTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalLatestSize.Name),
                LastVerificationJobId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastVerificationJobId.Name),
                LastVerificationTime = lastVerificationTime,
                LastVerificationResult = database.ParseDataRowMember<BaseResult>(row,
                    Schema.ConfiguredVirtualMachine.LastVerificationResult.Name, true),
                LastVerificationType = database.ParseDataRowMember<SandboxRestoreType>(row,
                    Schema.ConfiguredVirtualMachine.LastVerificationType.Name, true),
                LastVerificationScheduleTime = lastVerificationScheduleTime,
                LastAttemptedVerificationType = database.ParseDataRowMember<SandboxRestoreType>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedVerificationType.Name, true),
                LastAttemptedVerificationTime = lastAttemptedVerificationTime,
                NextVerificationTime = nextVerificationTime,
                Configured = database.ParseDataRowMember<bool>(row, Schema.ConfiguredVirtualMachine.Configured.Name),
                MarkedForDeletion = database.ParseDataRowMember<bool>(row,
                    Schema.ConfiguredVirtualMachine.MarkedForDeletion.Name),
                HostRemoved = database.ParseDataRowMember<bool>(row, Schema.ConfiguredVirtualMachine.HostRemoved.Name),
                ImmutableExpiryDate = database.ParseDataRowMember<DateTime?>(row, Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name)
            };

            // LastBackupInfo and LastOffsiteCopyInfo share one try. If the offsite JSON fails to
            // parse, the catch resets both, discarding a LastBackupInfo that had already parsed.
            try
            {
                // Null or empty text yields a fresh LastOperationInfo. The column is read twice:
                // once for the test and once for parsing.
                virtualMachineSummary.LastBackupInfo = string.IsNullOrEmpty(database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupInfo.Name))
                    ? new LastOperationInfo()
                    : new JsonSerializer().Deserialize<LastOperationInfo>(database.ParseDataRowMember<string>(row,
                        Schema.ConfiguredVirtualMachine.LastBackupInfo.Name));


                // Same test-then-parse sequence for the first slot's offsite info JSON.
                virtualMachineSummary.LastOffsiteCopyInfo = string.IsNullOrEmpty(database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastOffsiteCopyInfo.Name))
                    ? new LastOperationInfo()
                    : new JsonSerializer().Deserialize<LastOperationInfo>(database.ParseDataRowMember<string>(row,
                        Schema.ConfiguredVirtualMachine.LastOffsiteCopyInfo.Name));
            }
            catch
            {
                // Both fields get fresh objects here, so callers never see null for either, even
                // when the stored text cannot be parsed.
                virtualMachineSummary.LastBackupInfo = new LastOperationInfo();
                virtualMachineSummary.LastOffsiteCopyInfo = new LastOperationInfo();
            }

            // The second slot's info has its own try, so a bad value there resets only
            // LastSecondOffsiteCopyInfo.
            try
            {
                virtualMachineSummary.LastSecondOffsiteCopyInfo =
                    string.IsNullOrEmpty(database.ParseDataRowMember<string>(row,
                        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name))
                        ? new LastOperationInfo()
                        : new JsonSerializer().Deserialize<LastOperationInfo>(database.ParseDataRowMember<string>(row,
                            Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name));
            }
            catch
            {
                // Fallback for the second slot alone; the two fields set earlier keep their parsed
                // values.
                virtualMachineSummary.LastSecondOffsiteCopyInfo = new LastOperationInfo();
            }

            return virtualMachineSummary;
        }

        /// <summary>
        /// Rebuilds an InfrastructureSummary from a row, including MigratedClusterId. Unlike
        /// Summary, LastUpdated is taken as read, with no ToLocalTime.
        /// </summary>
        public static InfrastructureSummary Infrastructure(DataRow row, IDatabase database)
        {
            // Read once, so the empty check and the assignment below use the same value; an empty
            // string becomes null.
            var hostId =
                database.ParseDataRowMember<string>(row, Schema.InfrastructureSummary.HostId.Name);

            return new InfrastructureSummary
            {
                Id = database.ParseDataRowMember<string>(row, Schema.InfrastructureSummary.Id.Name),
                ParentId = database.ParseDataRowMember<string>(row, Schema.InfrastructureSummary.ParentId.Name),
                Label = database.ParseDataRowMember<string>(row, Schema.InfrastructureSummary.Label.Name),
                Platform = database.ParseDataRowMember<HostType>(row, Schema.InfrastructureSummary.Platform.Name, true),
                NodeType = database.ParseDataRowMember<NodeType>(row, Schema.InfrastructureSummary.NodeType.Name, true),
                Status = database.ParseDataRowMember<InfrastructureStatus>(row,
                    Schema.InfrastructureSummary.Status.Name, true),
                LastUpdated =
                    database.ParseDataRowMember<DateTime>(row, Schema.InfrastructureSummary.LastUpdated.Name),
                ClusterId = database.ParseDataRowMember<string>(row, Schema.InfrastructureSummary.ClusterId.Name),
                MigratedClusterId = database.ParseDataRowMember<string>(row, Schema.InfrastructureSummary.MigratedClusterId.Name),
                HostId = string.IsNullOrEmpty(hostId) ? null : hostId,
                Configured = database.ParseDataRowMember<bool>(row, Schema.InfrastructureSummary.Configured.Name)
            };
        }

        /// <summary>
        /// Rebuilds an active instant boot from a row. Enums stored as ints by
        /// ActiveInstantBootValues are read as text and passed to Enum.Parse with ignoreCase true;
        /// numeric text such as "2" parses to the member with that value. RestoredHostOsType alone
        /// checks for DBNull first and becomes Unknown when empty. ErrorMessages is parsed from the
        /// JSON that ActiveInstantBootValues writes.
        /// </summary>
        public static HistoryActiveInstantBoot ActiveInstantBoot(DataRow row, IDatabase database)
        {
            return new HistoryActiveInstantBoot
            {
                Id = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.Id.Name),
                OriginalClusterId = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.OriginalClusterId.Name),
                OriginalHostId = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.OriginalHostId.Name),
                OriginalHostName = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.OriginalHostName.Name),
                OriginalHostType =
                    (HostType) (Enum.Parse(typeof(HostType),
                        database.ParseDataRowMember<string>(row,
                            Schema.ActiveInstantBoot.OriginalHostType.Name), true)),
                OriginalHostLabel = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.OriginalHostLabel.Name),
                OriginalVmSystemId = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.OriginalVmSystemId.Name),
                OriginalVirtualMachineName = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.OriginalVmName.Name),
                RestoredHostId = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredHostId.Name),
                RestoredHostName = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredHostName.Name),
                RestoredHostAddress = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredHostAddress.Name),
                RestoredHostAuthToken = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredHostAuthToken.Name),
                RestoredHostOsType =
                    row[Schema.ActiveInstantBoot.RestoredHostOsType.Name] == DBNull.Value
                        ? HostOperatingSystemType.Unknown
                        : (HostOperatingSystemType) Enum.Parse(typeof(HostOperatingSystemType),
                            database.ParseDataRowMember<string>(row, Schema.ActiveInstantBoot.RestoredHostOsType.Name),
                            true),
                RestoredVirtualMachineName = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredVmName.Name),
                RestoredMainRestorePath = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredMainRestorePath.Name),
                RestoredVhdRestorePath = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredVhdRestorePath.Name),
                RestoredDatastoreName = database.ParseDataRowMember<string>(row,
                    Schema.ActiveInstantBoot.RestoredDatastoreName.Name),
                ErrorMessages = new JsonSerializer().Deserialize<List<ErrorMessage>>(
                    database.ParseDataRowMember<string>(row, Schema.ActiveInstantBoot.ErrorMessages.Name)),
                InstantBootType = (InstantBootType) (Enum.Parse(typeof(InstantBootType),
                    database.ParseDataRowMember<string>(row,
                        Schema.ActiveInstantBoot.InstantBootType.Name), true)),
                LastUpdated = database.ParseDataRowMember<DateTime>(row,
                    Schema.InfrastructureSummary.LastUpdated.Name)
            };
        }

        /// <summary>
        /// Backup-only projection of a configured-VM row: identity plus the last and attempted
        /// backup columns. Both times are localised as in Summary. Host names, offsite,
        /// verification and info columns are not read.
        /// </summary>
        public static VirtualMachineSummaryBackup SummaryJobCompletedBackup(DataRow row, IDatabase database)
        {
            DateTime? lastBackupTime = null;
            DateTime? lastAttemptedBackupTime = null;

            // Same null-preserving UTC-to-local conversion as in Summary, applied to the two
            // backup times only.
            DateTime? lastBackupTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastBackupTime.Name);
            if (lastBackupTimeSummaryValue.HasValue)
                lastBackupTime = lastBackupTimeSummaryValue.Value.ToLocalTime();

            DateTime? lastAttemptedBackupTimeSummaryValue = database.ParseDataRowMember<DateTime?>(row,
                Schema.ConfiguredVirtualMachine.LastAttemptedBackupTime.Name);
            if (lastAttemptedBackupTimeSummaryValue.HasValue)
                lastAttemptedBackupTime = lastAttemptedBackupTimeSummaryValue.Value.ToLocalTime();

            var virtualMachineSummaryBackup = new VirtualMachineSummaryBackup
            {
                ClusterId = database.ParseDataRowMember<string>(row, Schema.ConfiguredVirtualMachine.ClusterId.Name),
                HostId = database.ParseDataRowMember<string>(row, Schema.ConfiguredVirtualMachine.HostId.Name),
                VirtualMachineId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.VirtualMachineId.Name),
                VirtualMachineSystemId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.Name),
                LastBackupJobId = database.ParseDataRowMember<string>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupJobId.Name),
                LastBackupResult = database.ParseDataRowMember<BaseResult>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupResult.Name, true),
                LastBackupHasWarnings = database.ParseDataRowMember<bool>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupHasWarnings.Name),
                LastBackupTime = lastBackupTime,
                LastBackupTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name),
                LastBackupTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name),
                TotalBackupSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.TotalBackupSize.Name),
                LastBackupOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupOriginalTransferSize.Name),
                LastBackupProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupProcessedTransferSize.Name),
                LastBackupDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupDuration.Name),
                LastBackupIsInterim = database.ParseDataRowMember<bool>(row,
                    Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name),
                LastAttemptedBackupTime = lastAttemptedBackupTime,
                LastAttemptedBackupOriginalTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name),
                LastAttemptedBackupProcessedTransferSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name),
                LastAttemptedBackupDuration = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name),
                LastAttemptedBackupTotalVmSourceSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name),
                LastAttemptedBackupTotalLatestSize = database.ParseDataRowMember<long>(row,
                    Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name)
            };

            return virtualMachineSummaryBackup;
        }

        /// <summary>
        /// Builds the schedule-promise map. DateTime.MinValue marks an unset promise. On update
        /// (isInsert false) that column is left out; on insert, MinValue itself is written without
        /// UTC conversion, so the new row still gets a value. For example, a MinValue backup time
        /// with isInsert false yields VirtualMachineId and, if set, the offsite promise.
        /// </summary>
        internal static Dictionary<string, object> SchedulePromiseValues(string virtualMachineId,
            DateTime nextBackupTime, DateTime nextOffsiteCopyTime, bool isInsert)
        {
            // VirtualMachineId is always present, so even an update with both times unset returns
            // a one-key map.
            var updateInstructions = new Dictionary<string, object>
            {
                {Schema.SchedulePromise.VirtualMachineId.Name, virtualMachineId}
            };

            // DateTime.Equals compares ticks only, so a MinValue of any Kind counts as unset.
            if (!nextBackupTime.Equals(DateTime.MinValue))
            {
                updateInstructions.Add(Schema.SchedulePromise.NextBackupPromise.Name,
                    nextBackupTime.ToUniversalTime());
            }
            else
            {
                // Only inserts write the unset marker. Updates leave the stored promise as it was
                // by not sending the key.
                if (isInsert)
                    updateInstructions.Add(Schema.SchedulePromise.NextBackupPromise.Name, DateTime.MinValue);
            }

            // The offsite promise follows the same MinValue and isInsert rule, independently of
            // the backup promise.
            if (!nextOffsiteCopyTime.Equals(DateTime.MinValue))
            {
                updateInstructions.Add(Schema.SchedulePromise.NextOffsiteCopyPromise.Name,
                    nextOffsiteCopyTime.ToUniversalTime());
            }
            else
            {
                if (isInsert)
                    updateInstructions.Add(Schema.SchedulePromise.NextOffsiteCopyPromise.Name, DateTime.MinValue);
            }

            return updateInstructions;
        }

        /// <summary>
        /// Extension on DataRow, so callers can write row.ToSchedulePromise(database). Both
        /// promises are read as non-nullable DateTime, with no local conversion, so unset ones come
        /// back as whatever value was stored.
        /// </summary>
        public static SchedulePromise ToSchedulePromise(this DataRow row, IDatabase database)
        {
            return new SchedulePromise
            {
                VirtualMachineId = database.ParseDataRowMember<string>(row, Schema.SchedulePromise.VirtualMachineId.Name),
                NextBackupPromise = database.ParseDataRowMember<DateTime>(row, Schema.SchedulePromise.NextBackupPromise.Name),
                NextOffsiteCopyPromise = database.ParseDataRowMember<DateTime>(row, Schema.SchedulePromise.NextOffsiteCopyPromise.Name)
            };
        }
    }
}
