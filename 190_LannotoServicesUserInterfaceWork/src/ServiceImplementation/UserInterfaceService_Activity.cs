/*
 * Turns user-interface requests for jobs, license keys and SMA status into calls on an
 * IAgentService proxy. Each operation builds an Action<IAgentService> that captures local
 * variables and hands it to serviceConnector.Call. Afterwards it reads the locals the action
 * assigned, together with the status Call leaves in its out parameter. SetInstructions splits
 * instructions into batches, resolves host and virtual machine details, maps each instruction to
 * Job objects and submits one job list per batch. The service is attributed as a single instance
 * that accepts concurrent calls, so fields such as instructionProcessingInProgress are shared by
 * every caller.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity, IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary, IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling, IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations, IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer, IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore, IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings, IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch, IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing, IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat, IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole, IUserInterfaceDataVerification, IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings, IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Submits UI instructions to the agent as jobs. Per-instruction lookup failures skip only
        /// that instruction and raise hasErrors, while the job lists are still sent. The final
        /// status combines the connector status, the worst batch result and these flags.
        /// </summary>
        public ServiceReturn SetInstructions(List<InstructionBrief> instructions, DateTime currentInstructionDate, out bool deploymentKeyUsable)
        {
            // Filled from CurrentUser before any agent work, so the caller gets this value even
            // when the connector call fails.
            deploymentKeyUsable = CurrentUser.CanDeploymentKeyBeUsed;

            // The whole instruction list is traced as JSON after masking, so a large request
            // produces one large trace entry.
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, StringEncryptionHelper.MaskPassword(instructions.ToJson(false)));

            bool hasErrors = false;
            // hasErrors records skipped instructions. oneOrMoreRequestsFailed records batches the
            // agent rejected with STRICT_HOST_RESTORE_FAILED. seedFolderCreated is passed by ref
            // to every seed-to-disk instruction across all batches, so it persists for the whole
            // call.
            bool oneOrMoreRequestsFailed = false;
            bool seedFolderCreated = false;
            // Replaced by any batch result other than SUCCEEDED or STRICT_HOST_RESTORE_FAILED. A
            // later failing batch overwrites an earlier one, so the last such failure is the one
            // reported.
            ServiceReturn finalResult = ServiceReturn.Succeeded();
            Dictionary<int, List<InstructionBrief>> instructionBatches = new Dictionary<int, List<InstructionBrief>>();

            //Creating batches on 20 instructions each. Agent will handle the excess.
            const int batchSize = 20;

            // The double cast keeps the fraction. For example, 45 instructions give 45/20 = 2.25,
            // which rounds up to 3 batches of 20, 20 and 5. Integer division would give 2 and drop
            // the last 5. An empty list gives 0 batches, so AddJobList is never called.
            var numBatches = (int)Math.Ceiling((double)instructions.Count / batchSize);

            for (int i = 0; i < numBatches; i++)
            {
                // Each batch is cut from the original list by offset, so batch i holds
                // instructions i*20 to i*20+19 in their given order.
                var currentBatch = instructions.Skip(i * batchSize).Take(batchSize).ToList();
                instructionBatches.Add(i, currentBatch);
            }

            // All batches are processed inside one connector call, using the same proxy and the
            // same session token.
            Action<IAgentService> action = (serviceProxy) =>
            {
                foreach (KeyValuePair<int, List<InstructionBrief>> pair in instructionBatches)
                {
                    List<Job> jobInstructions = new List<Job>();
                    List<InstructionBrief> batch = pair.Value;

                    // Jobs are collected with an integer tag so that jobs from one instruction can
                    // be ordered before submission.
                    List<TaggedJob<int>> taggedVmInstructions = new List<TaggedJob<int>>();

                    foreach (InstructionBrief instruction in batch)
                    {
                        HostBase host = null;
                        VirtualMachineBase virtualMachine = null;

                        // The numeric Action and SubAction are cast straight to the enums. A value
                        // with no named member passes through unchanged and matches no case in the
                        // switch below.
                        JobType jobType = new JobType()
                        {
                            OperationType = (JobOperationType)instruction.Action,
                            SubOperationType = (JobSubOperationType)instruction.SubAction
                        };


                        // Ignore the old logic for restores and Seed To Disk as the hostBrief and virtual machine brief heavily depend on the host onboarding module.
                        if (jobType.OperationType != JobOperationType.RESTORE && jobType.OperationType != JobOperationType.SEED_TO_DISK && jobType.OperationType != JobOperationType.OFFSITE_RESTORE)
                        {
                            // A failed host lookup marks hasErrors and skips only this
                            // instruction. The other instructions in the batch are still mapped
                            // and submitted.
                            var hostResult = serviceProxy.ConfigGetHostBase(Session.Instance.SessionToken, instruction.HostId);
                            if (hostResult.ReturnResult != ServiceReturnResult.SUCCEEDED)
                            {
                                hasErrors = true;
                                continue;
                            }
                            host = hostResult.ReturnData;

                            // The agent is asked for the virtual machine only when the instruction
                            // carries no name. Its ReturnData is taken as is, and when it is null
                            // the fallback below keeps the instruction's own name.
                            if (host != null && string.IsNullOrWhiteSpace(instruction.VirtualMachineName))
                            {
                                virtualMachine = serviceProxy.GetVirtualMachineBase(Session.Instance.SessionToken, new ClusterVmIdentifier
                                {
                                    ClusterId = host.ClusterId,
                                    VirtualMachineSystemId = instruction.VirtualMachineSystemId
                                }).ReturnData;
                            }
                        }

                        // Looked-up host values take precedence over the instruction's copies. For
                        // RESTORE, SEED_TO_DISK and OFFSITE_RESTORE no lookup runs, so host stays
                        // null and every value comes from the instruction itself.
                        HostType hostType = host?.HostType ?? (HostType)instruction.HostType;
                        string hostName = host == null ? instruction.HostName : host.HostName;
                        string hostLabel = host == null ? instruction.HostLabel : host.HostLabel;
                        string clusterId = host == null ? instruction.ClusterId : host.ClusterId;
                        string virtualMachineName = virtualMachine == null ? instruction.VirtualMachineName : virtualMachine.VirtualMachineName;

                        if (jobType.OperationType == JobOperationType.OFFSITE_BACKUP)
                        {
                            // Offsite backups need the full VirtualMachine record, loaded by its
                            // database id. A failed load marks hasErrors and skips the
                            // instruction.
                            var retVal = serviceProxy.ConfigGetVirtualMachine(Session.Instance.SessionToken, new List<string> { instruction.VirtualMachineDbId }, out List<VirtualMachine> vms);

                            if (retVal.ReturnResult != ServiceReturnResult.SUCCEEDED)
                            {
                                hasErrors = true;
                                continue;
                            }

                            // Single() throws unless exactly one virtual machine came back. The
                            // mapper returns tagged jobs that are added in the order it produced
                            // them.
                            var tmpJobInstructions = InstructionMapper.MapOffsiteBackupInstruction(instruction, jobType, hostType, hostName, hostLabel, vms.Single());
                            taggedVmInstructions.AddRange(tmpJobInstructions);
                        }
                        else
                        {
                            // Base job used by every non-offsite-backup operation. It gets a fresh
                            // GUID, a LOCAL_PC trigger, no schedule and the local current time.
                            // Most cases below replace it with a mapped copy.
                            var instructJ = new Job
                            {
                                ID = Guid.NewGuid().ToString(),
                                HostId = instruction.HostId,
                                HostName = hostName,
                                HostLabel = hostLabel,
                                ClusterId = clusterId,
                                VirtualMachineSystemId = instruction.VirtualMachineSystemId,
                                VirtualMachineDbId = instruction.VirtualMachineDbId,
                                JobType = jobType,
                                HostType = hostType,
                                TriggerType = TriggerType.LOCAL_PC,
                                ScheduledTime = null,
                                OperationTime = DateTime.Now
                            };
                            // Cases that only break, and operation types not listed, submit the
                            // base job unchanged.
                            switch (jobType.OperationType)
                            {
                                case JobOperationType.CREATE_VM_BACKUPS: instructJ = InstructionMapper.MapBackupInstruction(virtualMachineName, instructJ); break;
                                case JobOperationType.SEED_TO_DISK:
                                    // The seed-to-disk helper receives both flags by ref, so it
                                    // can mark hasErrors and record that the seed folder exists
                                    // for later seed instructions in this same call.
                                    instructJ = HandleSeedToDiskInstruction(instruction, virtualMachineName, instructJ, serviceProxy, currentInstructionDate, ref seedFolderCreated, ref hasErrors);
                                    break;
                                case JobOperationType.START_CLOUD_BACKUP: break;
                                case JobOperationType.START_CLOUD_RESTORE: break;
                                case JobOperationType.START_CLOUD_VM_RESYNC: break;
                                case JobOperationType.RESTORE: instructJ = InstructionMapper.MapRestoreInstruction(instruction, virtualMachineName, instructJ); break;
                                case JobOperationType.DISK_RESTORE: instructJ = InstructionMapper.MapDiskRestoreInstruction(instruction, virtualMachineName, instructJ); break;
                                case JobOperationType.OFFSITE_RESTORE:
                                    instructJ = InstructionMapper.MapOffsiteRestoreInstruction(instruction, virtualMachineName, instructJ); break;
                                case JobOperationType.OFFSITE_BACKUP: break;
                                case JobOperationType.INSTANT_BOOT: instructJ = InstructionMapper.MapInstantBootInstruction(instruction, virtualMachineName, instructJ); break;
                                case JobOperationType.VERIFY_VM: instructJ = InstructionMapper.MapVerificationInstruction(instruction, virtualMachineName, instructJ); break;
                            }

                            // Single jobs get tag 0 and so sort with, and before any
                            // higher-tagged, offsite backup jobs.
                            taggedVmInstructions.Add(new TaggedJob<int>(instructJ, 0));
                        }

                    }

                    // OrderBy is stable, so jobs with equal tags keep their insertion order and
                    // only lower tags move ahead.
                    jobInstructions = taggedVmInstructions.OrderBy(x => x.Tag).Select(y => y.Job).ToList();

                    // Called once per batch even when every instruction in it was skipped. In that
                    // case an empty job list is sent.
                    ServiceReturn jobListResult = serviceProxy.AddJobList(Session.Instance.SessionToken, jobInstructions);

                    // STRICT_HOST_RESTORE_FAILED is kept out of finalResult so that it produces
                    // its own message rather than replacing the return status.
                    if (jobListResult.ReturnResult != ServiceReturnResult.SUCCEEDED && jobListResult.ReturnResult != ServiceReturnResult.STRICT_HOST_RESTORE_FAILED)
                    {
                        finalResult = jobListResult;
                    }

                    if (jobListResult.ReturnResult == ServiceReturnResult.STRICT_HOST_RESTORE_FAILED)
                    {
                        oneOrMoreRequestsFailed = true;
                    }
                }
            };

            // The out status reflects the connector call itself. The batch outcomes reach the code
            // below only through the captured locals.
            serviceConnector.Call(out ServiceReturn result, action);

            // This shared field is cleared once the connector call returns, whatever the outcome.
            instructionProcessingInProgress = false;

            if (result.ReturnResult == ServiceReturnResult.SUCCEEDED)
            {
                // Example: the connector succeeded, every batch returned SUCCEEDED and one host
                // lookup failed, so the status becomes ACTION_HAS_ERRORS. If a batch returned
                // another failure, that failure is used even when hasErrors is set. A failed
                // connector status is left untouched.
                result.SetReturnResult((finalResult.ReturnResult == ServiceReturnResult.SUCCEEDED) && hasErrors ? ServiceReturnResult.ACTION_HAS_ERRORS : finalResult.ReturnResult);
            }

            // The strict-host message takes precedence, so the generic "tasks failed" message
            // appears only when no batch was rejected for a strict host restore.
            if (oneOrMoreRequestsFailed)
            {
                result.SetMessage(ResourceHelper.FailedJobsWithStrictfullHostRestore, ServiceErrorID.InstructionsWithStrictHostRestoreEnabled, true);
            }
            else if (hasErrors)
            {
                result.SetMessage(ResourceHelper.OneOrMoreTasksFailed, ServiceErrorID.SetInstructionsFailed, true);
            }

            return result;
        }

        /// <summary>
        /// Maps the UI host to an agent Host and asks for its license details. Both results are
        /// converted back to UI DTOs whatever the call status.
        /// </summary>
        public ServiceReturn<HostBrief> GetHostLicenseKeyDetails(HostBrief hostBrief, out LicenseDetailsBrief licenseDetails, out CannotUseLicenseKeyReason cannotUseLicenseKeyReason)
        {
            Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails ld = null;
            // Starts with reason None, so the mapper gets a defined reason even if the action
            // never assigns cuklr.
            Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason cuklr = new Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason() { CannotUseLicenseKeyReasonId = Lannoto.Vmb.SharedContracts.Constants.ResourceStringId.None };
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Action<IAgentService> action = (serviceProxy) =>
            {
                Host host = HostMapper.MapHost(hostBrief);
                result = serviceProxy.GetLicenseDetailsForHost(Session.Instance.SessionToken, host, true, out ld, out cuklr);
            };
            // Call writes the same captured result variable through its out parameter, so the
            // returned status is whatever value Call leaves there.
            serviceConnector.Call(out result, action);
            // ld stays null when the action does not assign it, and the mapper then receives null.
            licenseDetails = LicenseMapper.MapLicenseDetails(ld);
            // When the mapper yields null, an empty reason object is returned instead, so callers
            // always get an instance.
            cannotUseLicenseKeyReason = LicenseMapper.MapCannotUseLicenseKeyReason(cuklr) ?? new Interface.Dto.CannotUseLicenseKeyReason();

            return new ServiceReturn<HostBrief>(result);
        }

        /// <summary>
        /// Loads the stored host by id, then asks the agent to assign the signed key to it. After
        /// that it always asks the agent to handle subscription licenses.
        /// </summary>
        public ServiceReturn AssignLicenseKeyToHost(HostBrief hostBrief, string signedLicenseKey, out CannotUseLicenseKeyReason cannotUseLicenseKeyReason)
        {
            Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason cuklr = new Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason() { CannotUseLicenseKeyReasonId = Lannoto.Vmb.SharedContracts.Constants.ResourceStringId.None };
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Action<IAgentService> action = (serviceProxy) =>
            {
                Lannoto.Vmb.SharedContracts.Data.Config.Host host;
                // The key is assigned only if the host loaded. Otherwise result keeps the failed
                // ConfigGetHost status.
                if ((result = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostBrief.Id, true, out host)).ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.SUCCEEDED)
                {
                    result = serviceProxy.AssignLicenseKeyToHost(Session.Instance.SessionToken, host, signedLicenseKey, out cuklr);
                }

                try
                {
                    // Runs whether or not the assignment succeeded. A failure or exception here is
                    // only traced and never changes result.
                    if (serviceProxy.HandleSubscriptionLicense(Session.Instance.SessionToken, true).ReturnResult != Contracts.Data.Services.ServiceReturnResult.SUCCEEDED)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Handle SPLA License forced Failed.");
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }
            };
            serviceConnector.Call(out result, action);
            // There is no null fallback here, unlike GetHostLicenseKeyDetails, so the out reason
            // is exactly what the mapper returns.
            cannotUseLicenseKeyReason = LicenseMapper.MapCannotUseLicenseKeyReason(cuklr);
            return result;
        }

        /// <summary>
        /// Loads the host by id and unassigns its key only if the load succeeded. It then always
        /// asks the agent to handle subscription licenses, and a failure there is only traced.
        /// </summary>
        public ServiceReturn UnassignLicenseKeyFromHost(HostBrief hostBrief)
        {
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Action<IAgentService> action = (serviceProxy) =>
            {
                Lannoto.Vmb.SharedContracts.Data.Config.Host host;
                if ((result = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostBrief.Id, true, out host)).ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.SUCCEEDED)
                {
                    result = serviceProxy.UnassignLicenseKeyFromHost(Session.Instance.SessionToken, host);
                }

                try
                {
                    if (serviceProxy.HandleSubscriptionLicense(Session.Instance.SessionToken, true).ReturnResult != Contracts.Data.Services.ServiceReturnResult.SUCCEEDED)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Handle SPLA License forced Failed.");
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }
            };
            serviceConnector.Call(out result, action);
            return result;
        }

        /// <summary>
        /// Looks up details for a raw license key. The typed agent result is kept separately from
        /// the connector status so either can be returned.
        /// </summary>
        public ServiceReturn GetLicenseDetails(string licenseKey, out LicenseDetailsBrief licenseDetails, out CannotUseLicenseKeyReason cannotUseLicenseKeyReason)
        {
            Lannoto.Contracts.Data.Services.ServiceReturn<Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseDetails> result = null;
            Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason cuklr = new Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason() { CannotUseLicenseKeyReasonId = Lannoto.Vmb.SharedContracts.Constants.ResourceStringId.None };
            Action<IAgentService> action = (serviceProxy) =>
            {
                result = serviceProxy.GetLicenseDetailsForLicenseKey(Session.Instance.SessionToken, licenseKey, out cuklr);
            };
            serviceConnector.Call(out ServiceReturn callResult, action);

            // result is null when the action never ran. ReturnData is then read as null and the
            // mapper receives null.
            licenseDetails = LicenseMapper.MapLicenseDetails(result?.ReturnData);
            cannotUseLicenseKeyReason = LicenseMapper.MapCannotUseLicenseKeyReason(cuklr) ?? new Interface.Dto.CannotUseLicenseKeyReason();

            // Without an agent result, the connector's own status explains the failure.
            if (result == null)
            {
                return callResult;
            }

            return result;
        }

        /// <summary>
        /// Adds a perpetual license through the agent and maps the rejection reason, if any.
        /// </summary>
        public ServiceReturn AddPerpetualLicense(string signedLicenseKey, out CannotUseLicenseKeyReason cannotUseLicenseKeyReason)
        {
            Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason cuklr = new Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason() { CannotUseLicenseKeyReasonId = Lannoto.Vmb.SharedContracts.Constants.ResourceStringId.None };
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Action<IAgentService> action = (serviceProxy) =>
            {
                result = serviceProxy.AddPerpetualLicense(Session.Instance.SessionToken, signedLicenseKey, out cuklr);
            };
            serviceConnector.Call(out result, action);

            cannotUseLicenseKeyReason = LicenseMapper.MapCannotUseLicenseKeyReason(cuklr);

            // ForceSplaCheckAsync is started on the thread pool without being awaited. The license
            // result is returned without waiting, and any outcome of that task is not seen here.
            Task.Run(() => ForceSplaCheckAsync());

            return result;
        }

        /// <summary>
        /// Maps the UI subscription details to the agent contract before adding them, then starts
        /// the same unawaited ForceSplaCheckAsync task.
        /// </summary>
        public ServiceReturn AddSubscriptionLicense(SubscriptionLicenseDetailsBrief subscriptionLicenseDetailsBrief, out CannotUseLicenseKeyReason cannotUseLicenseKeyReason)
        {
            Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason cuklr = new Lannoto.Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason() { CannotUseLicenseKeyReasonId = Lannoto.Vmb.SharedContracts.Constants.ResourceStringId.None };
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Action<IAgentService> action = (serviceProxy) =>
            {
                result = serviceProxy.AddSubscriptionLicense(Session.Instance.SessionToken, LicenseMapper.Map(subscriptionLicenseDetailsBrief), out cuklr);
            };
            serviceConnector.Call(out result, action);

            cannotUseLicenseKeyReason = LicenseMapper.MapCannotUseLicenseKeyReason(cuklr);

            Task.Run(() => ForceSplaCheckAsync());

            return result;
        }

        /// <summary>
        /// Performs the same steps as UnassignLicenseKeyFromHost: host lookup, unassign on success,
        /// then a forced subscription-license handling whose failure is only traced.
        /// </summary>
        public ServiceReturn RemoveLicenseKey(HostBrief hostBrief)
        {
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Action<IAgentService> action = (serviceProxy) =>
            {
                Lannoto.Vmb.SharedContracts.Data.Config.Host host;
                if ((result = serviceProxy.ConfigGetHost(Session.Instance.SessionToken, hostBrief.Id, true, out host)).ReturnResult == Lannoto.Contracts.Data.Services.ServiceReturnResult.SUCCEEDED)
                {
                    result = serviceProxy.UnassignLicenseKeyFromHost(Session.Instance.SessionToken, host);
                }

                try
                {
                    if (serviceProxy.HandleSubscriptionLicense(Session.Instance.SessionToken, true).ReturnResult != Contracts.Data.Services.ServiceReturnResult.SUCCEEDED)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Handle SPLA License forced Failed.");
                    }
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }
            };
            serviceConnector.Call(out result, action);
            return result;
        }

        /// <summary>
        /// Builds the SMA banner summary and, as an out list, per-license detail entries. It also
        /// stores when the next SMA check is due.
        /// </summary>
        public ServiceReturn<SmaCheckBrief> GetSmaStatus(out List<Lannoto.Contracts.Data.Licensing.SmaStatusDetails> smaStatusDetailsOverall)
        {
            // Overwritten by both connector calls below, so its initial Succeeded value is never
            // returned.
            Lannoto.Contracts.Data.Services.ServiceReturn result = Lannoto.Contracts.Data.Services.ServiceReturn.Succeeded();
            Lannoto.Contracts.Data.Services.ServiceReturn smaRenewalResult = null;
            Lannoto.Contracts.Data.Config.Global checkSmaRenewalAfter = null;

            // This variable determines whether the UI will show the SMA banner or not.
            var smaCheckBrief = new SmaCheckBrief() { AllValid = true, DaysUntilExpired = -1 };

            // Runs its own connector call before the main action, so the detail list is filled
            // even if the banner check later fails.
            smaStatusDetailsOverall = GetSmaStatusDetailsOverall();

            Action<IAgentService> action = (serviceProxy) =>
            {
                List<Lannoto.Contracts.Data.Licensing.SmaLicenseApBrief> smaLicenseApBriefs = new List<Lannoto.Contracts.Data.Licensing.SmaLicenseApBrief>();
                List<string> licenseKeys = new List<string>();

                // Several hosts can share one key, so keys are collected once each. A key used by
                // three hosts is checked a single time.
                foreach (var license in serviceProxy.GetLicenseDetailsForAllHost(Session.Instance.SessionToken, true).ReturnData)
                {
                    if (!license.Spla && !license.Spla2 &&
                        (license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.ESSENTIALS ||
                        license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.PROFESSIONAL ||
                        license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.MSP))
                    {
                        if (!licenseKeys.Contains(license.LicenseKey))
                        {
                            licenseKeys.Add(license.LicenseKey);
                            smaLicenseApBriefs.Add(new Lannoto.Contracts.Data.Licensing.SmaLicenseApBrief
                            {
                                LicenseId = license.LicenseKey
                            });
                        }
                    }
                }

                Lannoto.Contracts.Data.Licensing.SmaLicenseCheckResultApBrief smaLicenseCheckResult = null;
                var utcNowDate = DateTime.UtcNow;
                // Both dates come from separate UtcNow reads. The 30-day window is the threshold
                // for warning about an upcoming expiry.
                var utcNowDatePlus30 = DateTime.UtcNow.AddDays(30);
                if (smaLicenseApBriefs.Any())
                {
                    // Results come back through the out parameter and are walked in the order the
                    // agent returns them.
                    serviceProxy.SafeSmaExpiryCheck(Session.Instance.SessionToken, smaLicenseApBriefs, out smaLicenseCheckResult);
                    foreach (var smaLicenseResult in smaLicenseCheckResult.Licenses)
                    {
                        if (smaLicenseResult.ExpiryDate.HasValue)
                        {
                            // An expired license forces the banner to 0 days and stops the scan,
                            // so later licenses cannot raise the value again.
                            if (smaLicenseResult.ExpiryDate.Value <= utcNowDate)
                            {
                                smaCheckBrief.AllValid = false;
                                smaCheckBrief.DaysUntilExpired = 0;
                                break;
                            }
                            else if (smaLicenseResult.ExpiryDate.Value <= utcNowDatePlus30)
                            {
                                smaCheckBrief.AllValid = false;
                                // Days truncates to whole days. An expiry 5 days 20 hours away
                                // gives 5. With expiries 12 and 5 days away the minimum, 5, is
                                // kept, and -1 means no value has been set yet.
                                int smaUntilExpired = (int)(smaLicenseResult.ExpiryDate.Value - utcNowDate).Days;
                                if (smaCheckBrief.DaysUntilExpired == -1 || smaCheckBrief.DaysUntilExpired > smaUntilExpired)
                                {
                                    smaCheckBrief.DaysUntilExpired = smaUntilExpired;
                                }
                            }
                        }
                    }
                }

                //Update Global for when we want to check SMA status again.
                var smaGlobal = new Lannoto.Contracts.Data.Config.Global() 
                { 
                    Key = Resources.Strings.Globals.CheckForSMARenewalsAfter, 
                    Value = (smaCheckBrief.AllValid && smaLicenseApBriefs.Any() ? utcNowDate.AddDays(10) : utcNowDate.AddDays(1)).ToString("O") 
                };

                // The next check is due in 10 days when at least one license was checked and all
                // are valid. Otherwise it is due in 1 day, including when no qualifying license
                // exists. The value is written in round-trip "O" format.
                serviceProxy.ConfigSetGlobalValue(Session.Instance.SessionToken, smaGlobal, out bool globalSaved);
                // Stays null when no license qualified and the expiry check was skipped.
                smaCheckBrief.RenewalUrl = smaLicenseCheckResult?.RenewalUrl;
             };

            // Reads the CheckForSMARenewalsAfter global back after saving it. The status of this
            // second call is the one returned with smaCheckBrief.
            serviceConnector.Call(out result, action);

            Action<IAgentService> actionCheckGlobal = (serviceProxy) =>
            {
                smaRenewalResult = serviceProxy.ConfigGetGlobal(Session.Instance.SessionToken, Resources.Strings.Globals.CheckForSMARenewalsAfter, out checkSmaRenewalAfter);
            };

            serviceConnector.Call(out result, actionCheckGlobal);

            return new ServiceReturn<SmaCheckBrief>(result, smaCheckBrief);
        }

        #region Local Private Functions
        /// <summary>
        /// Produces one SMA detail entry per license, or one invalid entry when there are none.
        /// Volume licenses are classified by edition and Spla flags, subscription licenses by their
        /// status. Qualifying volume keys then get dated entries from the agent's expiry check.
        /// </summary>
        private List<Lannoto.Contracts.Data.Licensing.SmaStatusDetails> GetSmaStatusDetailsOverall()
        {
            List<Lannoto.Contracts.Data.Licensing.SmaStatusDetails> smaStatusDetailsOverall = new List<Lannoto.Contracts.Data.Licensing.SmaStatusDetails>();

            Action<IAgentService> action = (serviceProxy) =>
            {
                List<Lannoto.Contracts.Data.Licensing.SmaLicenseApBrief> smaLicenseApBriefs = new List<Lannoto.Contracts.Data.Licensing.SmaLicenseApBrief>();

                var getLicenses = serviceProxy.GetLicenses(Session.Instance.SessionToken, false);

                // Throws before any entry is added when the agent cannot list licenses.
                if (getLicenses.ReturnResult != Contracts.Data.Services.ServiceReturnResult.SUCCEEDED ||
                    getLicenses == null)
                {
                    throw new Exception("Failed to get licenses details");
                }

                var licenses = getLicenses.ReturnData;
                if (licenses.Any())
                {
                    foreach (var license in licenses)
                    {
                        if (license.Type == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType.VOLUME)
                        {
                            // Same qualifying rule as in GetSmaStatus, but keys are not
                            // de-duplicated here, so each qualifying license is sent.
                            if (!license.Spla && !license.Spla2 &&
                                (license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.ESSENTIALS ||
                                license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.PROFESSIONAL ||
                                license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.MSP))
                            {
                                smaLicenseApBriefs.Add(new Lannoto.Contracts.Data.Licensing.SmaLicenseApBrief
                                {
                                    LicenseId = license.LicenseKey
                                });
                            }
                            else if (license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.UNKNOWN)
                            {
                                // Whole days to expiry plus one. An expiry 3 days 12 hours ahead
                                // gives 3 + 1 = 4, which is a valid entry. An expiry 2 days 12
                                // hours past gives -2 + 1 = -1, which is an invalid entry. An HCI
                                // trial end date, when set, replaces this value.
                                int daysLeft = (int)(license.ExpiryDate.Value - DateTime.Now).Days + 1;
                                if (license.HciTrialEndDate != null)
                                {
                                    daysLeft = (int)(license.HciTrialEndDate.Value - DateTime.Now).Days + 1;
                                }
                                if (daysLeft > 0)
                                {
                                    smaStatusDetailsOverall.Add(GenerateValidSmaStatusDetails(null, daysLeft));
                                }
                                else
                                {
                                    smaStatusDetailsOverall.Add(GenerateInvalidSmaStatusDetails(null, daysLeft));
                                }
                            } 
                            else if (license.Spla || license.Spla2)
                            {
                                var smaStatusDetails = GenerateValidSmaStatusDetails(null, 30);
                                smaStatusDetails.LicenseId = license.LicenseId;
                                smaStatusDetailsOverall.Add(smaStatusDetails);
                            }
                            else if (license.Edition == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition.TRIAL)
                            {
                                // Trial licenses always count as invalid, with -1 days, and keep
                                // their license id.
                                var smaStatusDetails = GenerateInvalidSmaStatusDetails(null, -1);
                                smaStatusDetails.LicenseId = license.LicenseId;
                                smaStatusDetailsOverall.Add(smaStatusDetails);
                            }
                        }
                        else if (license.Type == Lannoto.Vmb.SharedContracts.Data.Licensing.LicenseType.SUBSCRIPTION)
                        {
                            // Subscription entries get no license id. An active subscription
                            // counts as valid for 30 days, and any other status counts as invalid.
                            if (license.SubscriptionStatus == Lannoto.Vmb.SharedContracts.Data.Licensing.SubscriptionStatus.ACTIVE)
                            {
                                smaStatusDetailsOverall.Add(GenerateValidSmaStatusDetails(null, 30));
                            }
                            else
                            {
                                smaStatusDetailsOverall.Add(GenerateInvalidSmaStatusDetails(null, -1));
                            }
                        }
                    }
                }
                else
                {
                    // No licenses at all still yields one invalid entry, so the list is never
                    // empty on this path.
                    smaStatusDetailsOverall.Add(GenerateInvalidSmaStatusDetails(null, -1));
                }

                Lannoto.Contracts.Data.Licensing.SmaLicenseCheckResultApBrief smaLicenseCheckResult = null;
                var utcNowDate = DateTime.UtcNow;
                if (smaLicenseApBriefs.Any())
                {
                    serviceProxy.SafeSmaExpiryCheck(Session.Instance.SessionToken, smaLicenseApBriefs, out smaLicenseCheckResult);
                    // Latest expiry first. Entries with no expiry date compare lowest and
                    // therefore come last.
                    foreach (var smaLicenseResult in smaLicenseCheckResult.Licenses.OrderByDescending(x => x.ExpiryDate))
                    {
                        // An entry is active only when its expiry lies in the future. DaysLeft is
                        // whole days to expiry, or 30 when the agent returned no date. Every entry
                        // shares the check's renewal URL.
                        smaStatusDetailsOverall.Add(new Lannoto.Contracts.Data.Licensing.SmaStatusDetails
                        {
                            LicenseId = smaLicenseResult.LicenseId,
                            Active = smaLicenseResult.ExpiryDate.HasValue && smaLicenseResult.ExpiryDate.Value > utcNowDate,
                            DaysLeft = smaLicenseResult.ExpiryDate.HasValue ? (smaLicenseResult.ExpiryDate.Value - utcNowDate).Days : 30,
                            RenewalUrl = smaLicenseCheckResult.RenewalUrl
                        });
                    }
                }
            };

            // The connector status is not returned. Callers get only the list, holding whatever
            // entries were added before any failure.
            serviceConnector.Call(out ServiceReturn result, action);

            return smaStatusDetailsOverall;
        }

        /// <summary>
        /// Reads the stored master encryption key through the agent's ref parameter and copies it
        /// to the out argument after the call. The key is null if the action never assigned it.
        /// </summary>
        private ServiceReturn LoadMasterEncryptionKey(out Lannoto.Contracts.Data.Config.MasterEncryptionKey storedMasterEncryptionKey)
        {
            Lannoto.Contracts.Data.Services.ServiceReturn result = null;
            Lannoto.Contracts.Data.Config.MasterEncryptionKey masterEncryptionKey = null;
            Action<IAgentService> action = (serviceProxy) =>
            {
                result = serviceProxy.ConfigGetMasterEncryptionKey(Session.Instance.SessionToken, ref masterEncryptionKey);
            };
            serviceConnector.Call(out result, action);

            storedMasterEncryptionKey = masterEncryptionKey;
            return result;
        }
        #endregion
    }
}
