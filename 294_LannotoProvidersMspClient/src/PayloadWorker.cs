/*
 * Turns JSON instruction payloads from a sender into MspEventArgs. Each payload is a JSON array:
 * the first element's InstructionType picks a handler, and that handler deserializes the whole
 * array again as its concrete instruction class. Most handlers package the instruction, or Job
 * records built from it, as MspEventContent and mark the response SentToAgent for further
 * processing by the agent. A smaller set answers at once: they query providers reached through the
 * IProviderFactory and serialize a one-item response list into InstructionResponse.Payload with
 * ResponseResult.Success. A few handlers also act on the MSP provider directly, for example
 * resetting and stopping it or changing its reconnection interval. Failures inside CreateMspEvent
 * surface as Exceptions whose message is an error code and which wrap the original error.
 */
using Lannoto.Base.Security;
using Lannoto.Common.Encryption;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.LocationManagement;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.MspClient;
using Lannoto.Contracts.Mappers.Errors;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Providers.MspClient.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.Instructions;
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using IProviderFactory = Lannoto.Contracts.Interfaces.IProviderFactory;
using Job = Lannoto.Vmb.SharedContracts.Data.Jobs.Job;
using JobType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobType;
using JobOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobOperationType;
using JobSubOperationType = Lannoto.Vmb.SharedContracts.Data.Jobs.JobSubOperationType;
using BackupParameters = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.BackupParameters;
using OffsiteCopyParameters = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.OffsiteCopyParameters;
using OffsiteRestoreParameters = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.OffsiteRestoreParameters;
using RestoreParameters = Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters.RestoreParameters;

namespace Lannoto.Providers.MspClient
{
    using Constants = Lannoto.Contracts.Data.DataTransfer.Constants;

    /// <summary>
    /// Apart from its two readonly providers the class keeps no state. Every private handler takes
    /// the same five arguments (payload, instructionType, instructionId, senderId, senderType) and
    /// copies the last four into InstructionResponse, so the reply is tied to the instruction it
    /// answers and addressed back to its sender.
    /// </summary>
    public class PayloadWorker : IPayloadWorker
    {
        /// <summary>
        /// Gives the handlers everything they use: config units of work, the MSP provider, local
        /// and Hyper-V environment providers, the PKI path, password hashing and the error
        /// repository. It is required, and the constructor rejects null.
        /// </summary>
        private readonly IProviderFactory providerFactory;
        /// <summary>
        /// Never null after construction, because a missing provider is replaced with a
        /// BlankLogProvider. Log writes through it, and it is also passed to
        /// GetHyperVRemoteEnvironmentProvider.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// providerFactory is checked first. A call with both arguments null therefore throws
        /// ArgumentNullException for providerFactory before any logger is substituted.
        /// </summary>
        public PayloadWorker(IProviderFactory providerFactory, ILogProvider logProvider)
        {
            if (providerFactory == null)
            {
                throw new ArgumentNullException(nameof(providerFactory));
            }
            if (logProvider == null)
            {
                // Substituting a blank logger means later Log calls and the
                // GetHyperVRemoteEnvironmentProvider calls always receive a non-null logger.
                this.logProvider = new BlankLogProvider();
            }
            else
            {
                this.logProvider = logProvider;
            }

            this.providerFactory = providerFactory;
        }

        /// <summary>
        /// Reads only the first array element as a BaseInstruction and returns its type; later
        /// elements are not inspected. Nothing is wrapped here, so malformed JSON surfaces as the
        /// Json.NET exception and an empty array ([]) makes First throw InvalidOperationException.
        /// </summary>
        public InstructionType GetInstructionType(string payload)
        {
            return JsonConvert.DeserializeObject<List<BaseInstruction>>(payload).First().InstructionType;
        }

        /// <summary>
        /// Main entry point. The payload is deserialized twice: once here as BaseInstruction to
        /// choose a handler, and again inside the handler as the concrete class. instructionId,
        /// senderId and senderType are not interpreted; they are only copied into the
        /// InstructionResponse the handler builds.
        /// </summary>
        public MspEventArgs CreateMspEvent(string payload, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                // Only the first element decides the route. CreateJobGroupEvent then checks all
                // elements, SendToAgent and several named handlers refuse arrays whose length is
                // not one, and the FirstOrDefault-based handlers ignore elements after the first.
                var instruction = JsonConvert.DeserializeObject<List<BaseInstruction>>(payload).First();
                switch (instruction.InstructionType)
                {
                    // All five job types share one handler. It inspects every element: an array
                    // containing any restore is built as restore job groups, otherwise all
                    // elements must have the same type.
                    case InstructionType.BackupJob:
                    case InstructionType.OffsiteCopyJob:
                    case InstructionType.OffsiteRestoreJob:
                    case InstructionType.RestoreJob:
                    case InstructionType.SeedToDiskJob:
                        return CreateJobGroupEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.InfrastructureUpdate:
                        return CreateInfrastructureUpdateEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.ConfiguredRestorableData:
                        // SendToAgent covers instruction types with no handler-specific logic. It
                        // forwards the single typed instruction unchanged as event content, under
                        // the MspEventType given in each case.
                        return SendToAgent<ConfiguredRestorableDataInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.ConfiguredRestorableData);
                    case InstructionType.PagedConfiguredRestorableData:
                        return SendToAgent<PagedConfiguredRestorableDataInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.PagedConfiguredRestorableData);
                    case InstructionType.VerifyBackupLocation:
                        // VerifyBackupLocation, TestConnectionBackupLocation, JobErrorMessage,
                        // VerifyDecryptionKey, DirectoryList, DriveList and CreateNewFolder build
                        // their response payload here and end with ResponseResult.Success. Every
                        // other case only forwards the instruction with SentToAgent.
                        return CreateVerifyBackupLocationEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.TestConnectionBackupLocation:
                        return CreateTestConnectionBackupLocationEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.UnconfiguredRestorableData:
                        return SendToAgent<UnconfiguredRestorableDataInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.UnconfiguredRestorableData);
                    case InstructionType.PagedUnconfiguredRestorableData:
                        return SendToAgent<PagedUnconfiguredRestorableDataInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.PagedUnconfiguredRestorableData);
                    case InstructionType.JobErrorMessage:
                        return CreateJobErrorMessageEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.VerifyDecryptionKey:
                        return CreateVerifyDecryptionKeyEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.DirectoryList:
                        return CreateDirectoryListEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.DriveList:
                        return CreateDriveListEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.AssignLicenseKey:
                        return CreateAssignLicenseKeyEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.UnassignLicenseKey:
                        return CreateUnassignLicenseKeyEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.CreateNewFolder:
                        return CreateCreateNewFolderEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.TestHostConnection:
                        return CreateTestHostConnectionEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.HostAgentUpgrade:
                        return CreateHostAgentUpgradeEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.ActiveModeUpdate:
                        return CreateActiveModeUpdateEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.Rediscover:
                        return CreateRediscoverEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.OperationHistory:
                        return CreateOperationHistoryEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.ErrorHistory:
                        return CreateErrorHistoryEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.AbortJob:
                        return CreateAbortJobEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.NotificationServiceOverride:
                        return CreateNotificationServiceOverrideEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.AgentMspIntervalsOverride:
                        return CreateAgentIntervalsOverrideEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.ClearData:
                        return CreateClearDataEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    // RefreshSplaKey, AgentMspIntervalsOverride and ClearData also call into
                    // providerFactory.MspProvider while the event is being built. Dispatching them
                    // therefore has effects before the caller does anything with the returned
                    // event.
                    case InstructionType.RefreshSplaKey:
                        return RefreshSplaKeyEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.PushUpdate:
                        return PushUpdateEvent(payload, instruction.InstructionType, instructionId, senderId, senderType);
                    case InstructionType.BackupPolicySetting:
                        return SendToAgent<BackupSettingsInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.BackupPolicySetting);
                    case InstructionType.BackupLocationPool:
                        return SendToAgent<BackupLocationPoolInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.BackupLocationPool);
                    case InstructionType.SetMasterEncryptionKey:
                        return SendToAgent<SetMasterEncryptionKeyInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.SetMasterEncryptionKey);
                    case InstructionType.SetDefaultBackupLocationPools:
                        return SendToAgent<SetDefaultBackupLocationPoolInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.SetDefaultBackupLocationPool);
                    case InstructionType.ConfigDownload:
                        return SendToAgent<ConfigDownloadInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.ConfigDownload);
                    case InstructionType.ForceTemplateAssignment:
                        return SendToAgent<ForceTemplateAssignmentInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.ForceTemplateAssignment);
                    case InstructionType.StartFromScratch:
                        return SendToAgent<StartFromScratchInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.StartFromScratch);
                    case InstructionType.DeleteBackupLocationPool:
                        return SendToAgent<DeleteBackupLocationPoolInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.DeleteBackupLocationPool);
                    case InstructionType.SetBackupLocationSubscribers:
                        return SendToAgent<SetBackupLocationSubscribersInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.SetBackupLocationSubscribers);
                    case InstructionType.ForwardPassword:
                        return SendToAgent<ForwardPasswordInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.ForwardPassword);
                    case InstructionType.UpdateOffsiteServerIpAndPorts:
                        return SendToAgent<UpdateOffsiteServerIpAndPortsInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.UpdateOffsiteServerIpAndPorts);
                    case InstructionType.RefreshOffsiteServerAccounts:
                        return SendToAgent<RefreshOffsiteServerAccountsInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.RefreshOffsiteServerAccounts);
                    case InstructionType.SendStorageReport:
                        return SendToAgent<SendStorageReportInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.SendStorageReport);
                    case InstructionType.SwitchUnmanagedOffsiteServerBackupLocationToManaged:
                        return SendToAgent<SwitchUnmanagedOffsiteServerBackupLocationToManagedInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.SwitchUnmanagedOffsiteServerBackupLocationToManaged);
                    case InstructionType.VmOffsiteCopyLocationsWithStatus:
                        return SendToAgent<VmOffsiteCopyLocationsWithStatusInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.VmOffsiteCopyLocationsWithStatus);
                    case InstructionType.SetBackupLocationPoolsBackupPriority:
                        return SendToAgent<SetBackupLocationPoolsBackupPriorityInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.SetBackupLocationPoolsBackupPriority);
                    case InstructionType.SetMultipleOffsiteBackupLocationPoolsEnabledState:
                        return SendToAgent<SetMultipleOffsiteBackupLocationPoolsEnabledStateInstruction>(payload, instruction.InstructionType, instructionId, senderId, senderType, MspEventType.SetMultipleOffsiteBackupLocationPoolsEnabledState);
                    // Any instruction type without a case lands here. The NotSupportedException is
                    // caught just below and rewrapped like every other failure.
                    default:
                        throw new NotSupportedException();
                }
            }
            catch (Exception e)
            {
                // Logged before rethrowing, so handler failures that did not log anything
                // themselves still leave a trace under this method's name.
                Log(MethodBase.GetCurrentMethod().Name, "Could not set Instruction Type", e);
                // Every exception from the switch becomes the inner exception of a new Exception
                // with this code. That includes the NotSupportedException and handler exceptions
                // that are already wrapped. For example, a seed to disk instruction with an empty
                // path gives ALTERR_PAYLOADWORKER_005 wrapping ALTERR_PAYLOADWORKER_002 wrapping
                // ALTERR_STUB_CD_001.
                throw new Exception("ALTERR_PAYLOADWORKER_005", e);
            }
        }

        /// <summary>
        /// Generic forwarder. T is the concrete instruction class for the payload. The result has
        /// SendToAgentForFurtherProcessing set, the given eventType, a SentToAgent response and the
        /// single deserialized instruction as its only content item. It has no try/catch of its
        /// own, so its errors are wrapped only once, by CreateMspEvent.
        /// </summary>
        private MspEventArgs SendToAgent<T>(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType, MspEventType eventType)
        {
            var mspEventArgs = new MspEventArgs
            {
                SendToAgentForFurtherProcessing = true,
                MspEventType = eventType
            };

            mspEventArgs.InstructionResponse = new InstructionResponse
            {
                RespondToInstructionType = instructionType,
                RespondToInstructionId = instructionId,
                TargetClientId = senderId,
                TargetClientType = senderType,
                ResponseResult = ResponseResult.SentToAgent
            };

            // Deserialized as T so that the fields BaseInstruction lacks are kept in the forwarded
            // object.
            var instructions = JsonConvert.DeserializeObject<List<T>>(payload);

            //Usually 1 but its a list
            if (instructions.Count != 1)
            {
                // An empty array and an array of two or more instructions are both refused. Extra
                // instructions are never forwarded one by one.
                throw new Exception("ALTERR_STUB_SA_MSP");
            }

            //Get the inner serviceJob
            var serviceJob = instructions.First();

            // An array such as [null] passes the count check but yields a null element, which this
            // second test catches.
            if (serviceJob == null)
            {
                throw new Exception("ALTERR_STUB_SA_MSP");
            }

            // The item keeps its runtime type T, so a consumer of MspEventContent can cast it back
            // to that class.
            mspEventArgs.MspEventContent = new List<object>
            {
                serviceJob,
            };

            return mspEventArgs;
        }

        /// <summary>
        /// Same steps as SendToAgent, fixed to PushUpdateInstruction and
        /// MspEventType.ReceivedPushUpdate. Any failure, including bad JSON, is rewrapped as
        /// ALTERR_PAYLOADWORKER_006 before CreateMspEvent wraps it again.
        /// </summary>
        private MspEventArgs PushUpdateEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ReceivedPushUpdate
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var pushUpdates = JsonConvert.DeserializeObject<List<PushUpdateInstruction>>(payload);

                //Usually 1 but its a list
                if (pushUpdates.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                //Get the inner serviceJob
                var serviceJob = pushUpdates.First();

                if (serviceJob == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    serviceJob,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Validates the payload like the other forwarders and forwards the single
        /// RefreshSplaKeysInstruction as ReceivedRefreshSplaKey. Between validation and return it
        /// also triggers license handling on the MSP provider.
        /// </summary>
        private MspEventArgs RefreshSplaKeyEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ReceivedRefreshSplaKey
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var pushUpdates = JsonConvert.DeserializeObject<List<RefreshSplaKeysInstruction>>(payload);

                //Usually 1 but its a list
                if (pushUpdates.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                //Get the inner serviceJob
                var serviceJob = pushUpdates.First();

                if (serviceJob == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    serviceJob,
                };

                // Runs only after both checks have passed, so an invalid payload never reaches
                // HandleSubscriptionLicense. An exception from this call discards the prepared
                // event and is reported as ALTERR_PAYLOADWORKER_006.
                providerFactory.MspProvider.HandleSubscriptionLicense(true);

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Forwards one OperationHistoryInstruction as ReceivedOperationHistoryRequest. No history
        /// query runs here; the response stays SentToAgent.
        /// </summary>
        private MspEventArgs CreateOperationHistoryEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ReceivedOperationHistoryRequest
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var requests = JsonConvert.DeserializeObject<List<OperationHistoryInstruction>>(payload);

                //Usually 1 but its a list
                if (requests.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                //Get the inner serviceJob
                var serviceJob = requests.First();

                if (serviceJob == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    serviceJob,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Forwards an error history request as ReceivedErrorHistoryRequest. The payload is read
        /// with the same OperationHistoryInstruction class as operation history requests, so the
        /// content objects of both request kinds share a type and the MspEventType is what
        /// distinguishes them.
        /// </summary>
        private MspEventArgs CreateErrorHistoryEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ReceivedErrorHistoryRequest
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var requests = JsonConvert.DeserializeObject<List<OperationHistoryInstruction>>(payload);

                //Usually 1 but its a list
                if (requests.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                //Get the inner serviceJob
                var serviceJob = requests.First();

                if (serviceJob == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    serviceJob,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Builds one JobGroup for backup, offsite copy or seed to disk instructions, or hands the
        /// whole payload to CreateJobGroupEventRestore when any element is a restore. Each
        /// instruction becomes one or more Job records with a fresh GUID, an Api trigger, no
        /// scheduled time and the current local time as OperationTime. The jobs are tagged, sorted
        /// by tag and placed in a single group.
        /// </summary>
        private MspEventArgs CreateJobGroupEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ReceivedJobGroup
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                //Type was JobGroup because it comes as list
                var jobInstructions = JsonConvert.DeserializeObject<List<JobInstruction>>(payload);

                // FirstOrDefault lets both an empty array and a leading null element be reported
                // with their own code, ALTERR_PAYLOADWORKER_008, instead of a bare
                // InvalidOperationException.
                var firstJobInstruction = jobInstructions.FirstOrDefault();
                if (firstJobInstruction == null)
                {
                    // Only happens if no job instructions were deserialized
                    Log(MethodBase.GetCurrentMethod().Name, "No job instructions were deserialized");
                    throw new Exception("ALTERR_PAYLOADWORKER_008");
                }

                // One restore or offsite restore anywhere in the array sends the whole payload
                // down the restore path, which refuses non-restore elements. For example, [Backup,
                // Restore] reaches the Backup element there, throws ALTERR_PAYLOADWORKER_001, and
                // ends as 005 wrapping 002 wrapping 002 wrapping 001.
                if (jobInstructions.Any(a => a.InstructionType == InstructionType.RestoreJob || a.InstructionType == InstructionType.OffsiteRestoreJob))
                {
                    return CreateJobGroupEventRestore(payload, instructionType, instructionId, senderId, senderType);
                }
                else
                {
                    // Non-restore arrays must be homogeneous: [Backup, Backup] passes, [Backup,
                    // OffsiteCopy] throws ALTERR_PAYLOADWORKER_007. Because of this the switch
                    // below can re-read the whole payload as the first element's concrete class.
                    if (!jobInstructions.TrueForAll(ins => ins.InstructionType == firstJobInstruction.InstructionType))
                    {
                        // Only happens if the job instructions are not all the same type
                        Log(MethodBase.GetCurrentMethod().Name, "Job instructions are not of the same type");
                        throw new Exception("ALTERR_PAYLOADWORKER_007");
                    }

                    // Holds the instructions re-read as their concrete subclass, so the loop's
                    // downcasts act on real subclass objects rather than base JobInstruction
                    // objects.
                    var listOfInstructions = new List<JobInstruction>();


                    // Only the three non-restore job types fill the list. Any other type leaves it
                    // empty, which yields a group with no jobs.
                    switch (firstJobInstruction.InstructionType)
                    {
                        case InstructionType.BackupJob:
                            var backupJobInstructions = JsonConvert.DeserializeObject<List<BackupJobInstruction>>(payload);
                            listOfInstructions.AddRange(backupJobInstructions.Cast<JobInstruction>());
                            break;
                        case InstructionType.OffsiteCopyJob:
                            var ocJobInstructions = JsonConvert.DeserializeObject<List<OffsiteCopyJobInstruction>>(payload);
                            listOfInstructions.AddRange(ocJobInstructions.Cast<JobInstruction>());
                            break;
                        case InstructionType.SeedToDiskJob:
                            var stdJobInstructions = JsonConvert.DeserializeObject<List<SeedToDiskJobInstruction>>(payload);
                            listOfInstructions.AddRange(stdJobInstructions.Cast<JobInstruction>());
                            break;
                        default:
                            break;
                    }

                    // Each entry pairs a Job with an integer sort key. Offsite copy jobs use their
                    // pool's BackupPriority, with null counted as 0; backup and seed to disk jobs
                    // always use 0.
                    var tuples = new List<TaggedJob<int>>();

                    foreach (var castedJobInstruction in listOfInstructions)
                    {
                        // One offsite copy instruction can expand into several jobs, one per
                        // target pool of the virtual machine. That is why it is handled apart from
                        // the one-instruction-one-job branch below.
                        if (castedJobInstruction.InstructionType == InstructionType.OffsiteCopyJob)
                        {
                            var offsiteCopyInstruction = (OffsiteCopyJobInstruction)castedJobInstruction;
                            // A config unit of work is opened for each offsite copy instruction
                            // and disposed at the end of the block. The VM and its pools are read
                            // inside it, and createOffsiteJob is only called while it is open.
                            using (var configUow = providerFactory.Config.GetConfigUow(true))
                            {
                                // The VM is loaded by the instruction's database id. The loaded
                                // VM's ID, not the instruction's value, is what createOffsiteJob
                                // stamps on each job.
                                var virtualMachine = configUow.VirtualMachines.Get(offsiteCopyInstruction.VirtualMachineDbId);
                                // An empty or null pool id gives every secondary pool of the VM
                                // its own job. Example: pools P1 with priority 2, P2 with null and
                                // P3 with 1 give tags 2, 0 and 1.
                                if (String.IsNullOrEmpty(offsiteCopyInstruction.BackupLocationPoolId))
                                {
                                    foreach (BackupLocationPool pool in virtualMachine.SecondaryRepositoryPools)
                                    {
                                        tuples.Add(new TaggedJob<int>(createOffsiteJob(pool.ID), pool.BackupPriority ?? 0));
                                    }
                                }
                                else
                                {
                                    // A given pool id must match exactly one secondary pool,
                                    // compared case-insensitively. Single throws if none or
                                    // several match, and the job then carries the stored pool.ID
                                    // with its stored casing, not the instruction's text.
                                    var pool = virtualMachine.SecondaryRepositoryPools.Single(x => x.ID.Equals(offsiteCopyInstruction.BackupLocationPoolId, StringComparison.OrdinalIgnoreCase));
                                    tuples.Add(new TaggedJob<int>(createOffsiteJob(pool.ID), pool.BackupPriority ?? 0));
                                }

                                // Local function that captures castedJobInstruction,
                                // offsiteCopyInstruction and virtualMachine. The jobs built for
                                // one instruction therefore differ only in their GUID and target
                                // pool id; SeedToDisk is always false here.
                                Job createOffsiteJob(string offsiteBackupLocationPoolId)
                                {
                                    return new Job
                                    {
                                        ID = Guid.NewGuid().ToString(),
                                        HostId = castedJobInstruction.HostId,
                                        HostName = castedJobInstruction.HostName,
                                        HostLabel = castedJobInstruction.HostLabel,
                                        ClusterId = castedJobInstruction.ClusterId,
                                        VirtualMachineSystemId = castedJobInstruction.HostType == WelleRix.Contracts.Dto.Enums.Common.HostType.HyperV ? castedJobInstruction.VirtualMachineSystemId.ToUpper() : castedJobInstruction.VirtualMachineSystemId,
                                        HostType = HostMapper.MapHostType(castedJobInstruction.HostType),
                                        VirtualMachineDbId = virtualMachine.ID,
                                        TriggerType = Vmb.SharedContracts.Data.Jobs.TriggerType.Api,
                                        ScheduledTime = null,
                                        OperationTime = DateTime.Now,
                                        VmName = offsiteCopyInstruction.VirtualMachineName,
                                        JobType = new JobType()
                                        {
                                            OperationType = JobOperationType.OffsiteCopy,
                                            SubOperationType = JobSubOperationType.Primary,
                                        },
                                        OperationParameters = new OffsiteCopyParameters()
                                        {
                                            SeedToDisk = false,
                                            OffsiteBackupLocationPoolId = offsiteBackupLocationPoolId,
                                        },
                                    };
                                }
                            }
                        }
                        else
                        {
                            // Base fields shared by backup and seed to disk jobs. For Hyper-V
                            // hosts the VM system id is upper-cased, so "ab-12" becomes "AB-12",
                            // while other host types keep it as sent. createOffsiteJob and the
                            // restore path apply the same rule, and HostMapper translates the
                            // instruction's host enum into the job's.
                            Job job = new Job
                            {
                                ID = Guid.NewGuid().ToString(),
                                HostId = castedJobInstruction.HostId,
                                HostName = castedJobInstruction.HostName,
                                HostLabel = castedJobInstruction.HostLabel,
                                ClusterId = castedJobInstruction.ClusterId,
                                VirtualMachineSystemId = castedJobInstruction.HostType == WelleRix.Contracts.Dto.Enums.Common.HostType.HyperV ? castedJobInstruction.VirtualMachineSystemId.ToUpper() : castedJobInstruction.VirtualMachineSystemId,
                                HostType = HostMapper.MapHostType(castedJobInstruction.HostType),
                                TriggerType = Vmb.SharedContracts.Data.Jobs.TriggerType.Api,
                                ScheduledTime = null,
                                OperationTime = DateTime.Now,
                            };

                            // Only backup and seed to disk reach this switch, because offsite copy
                            // is handled above and listOfInstructions holds nothing else. The
                            // default case throws ALTERR_PAYLOADWORKER_001.
                            switch (castedJobInstruction.InstructionType)
                            {
                                case InstructionType.BackupJob:
                                    var backupJobInstruction = (BackupJobInstruction)castedJobInstruction;
                                    job.JobType = new JobType()
                                    {
                                        OperationType = JobOperationType.Backup,
                                        SubOperationType = JobSubOperationType.Primary,
                                    };
                                    // Backup jobs take the VM id and name straight from the
                                    // instruction, with no config lookup, and their parameters
                                    // mark the CDP trigger as Manual.
                                    job.VirtualMachineDbId = backupJobInstruction.VirtualMachineDbId;
                                    job.VmName = backupJobInstruction.VirtualMachineName;
                                    job.OperationParameters = new BackupParameters
                                    {
                                        CdpBackupTriggerType = CdpBackupTriggerType.Manual
                                    };
                                    break;
                                case InstructionType.SeedToDiskJob:
                                    var seedToDiskJobInstruction = (SeedToDiskJobInstruction)castedJobInstruction;
                                    // The seed path is checked before BackupLocationHelper is
                                    // called, so an empty or null LocationPath fails with
                                    // ALTERR_STUB_CD_001 without any location resolution.
                                    if (String.IsNullOrEmpty(seedToDiskJobInstruction.OffsiteLocationOverride.LocationPath))
                                    {
                                        // Only happens if no path for the seed is set
                                        Log(MethodBase.GetCurrentMethod().Name, "A path must be provided for a Seed to Disk operation");
                                        throw new Exception("ALTERR_STUB_CD_001");
                                    }

                                    job.JobType = new JobType()
                                    {
                                        OperationType = JobOperationType.SeedToDisk,
                                        SubOperationType = JobSubOperationType.Primary,
                                    };

                                    job.VirtualMachineDbId = seedToDiskJobInstruction.VirtualMachineDbId;
                                    job.VmName = seedToDiskJobInstruction.VirtualMachineName;

                                    BackupLocation backupLocation;
                                    BackupLocationAvailablityStatus backupLocationAvailablityStatus;
                                    bool pathExists;

                                    // Of the helper's three outputs only the resolved location
                                    // decides whether the seed job can be built. The availability
                                    // status and pathExists play no part in this branch.
                                    BackupLocationHelper.VerifyBackupLocation(
                                        providerFactory,
                                        seedToDiskJobInstruction.OffsiteLocationOverride,
                                        out backupLocation,
                                        out backupLocationAvailablityStatus,
                                        out pathExists
                                    );

                                    if (backupLocation == null)
                                    {
                                        // Only happens if restore location could not be resolved or created from instruction
                                        Log(MethodBase.GetCurrentMethod().Name, "Seed Location was not resolved");
                                        throw new Exception("ALTERR_PAYLOADWORKER_003");
                                    }

                                    // Seed to disk carries OffsiteCopyParameters with SeedToDisk
                                    // set and the resolved location as override instead of a pool
                                    // id, while its JobType says SeedToDisk.
                                    job.OperationParameters = new OffsiteCopyParameters()
                                    {
                                        SeedToDisk = true,
                                        OffsiteLocationOverride = backupLocation
                                    };
                                    break;
                                default:
                                    throw new Exception("ALTERR_PAYLOADWORKER_001");
                            }

                            // Tag 0 for every non-offsite job. Arrays are homogeneous, so these
                            // tags never compete with offsite priorities and the jobs stay in
                            // payload order.
                            tuples.Add(new TaggedJob<int>(job, 0));

                            }
                    }

                    // OrderBy is a stable ascending sort: lower tags come first and equal tags
                    // keep insertion order. With the tags 2, 0, 1 from the example above, the
                    // order becomes P2, P3, P1.
                    var orderedTuples = tuples.OrderBy(x => x.Tag);

                    // A single group holds every job from the payload. ToList runs the deferred
                    // OrderBy once, here, so the group's list is fixed.
                    JobGroup jobGroup = new JobGroup()
                    {
                        ID = Guid.NewGuid().ToString(),
                        JobList = orderedTuples.Select(y => y.Job).ToList(),
                        LastProcessAttempt = null,
                    };

                    mspEventArgs.MspEventContent = new List<object>
                    {
                        jobGroup,
                    };

                    return mspEventArgs;
                }
            }
            catch (Exception e)
            {
                // Failures of the non-restore path and already-wrapped restore failures alike
                // become ALTERR_PAYLOADWORKER_002.
                throw new Exception("ALTERR_PAYLOADWORKER_002", e);
            }
        }

        /// <summary>
        /// Restore variant of the job group builder. Every element must be a RestoreJob or an
        /// OffsiteRestoreJob. Restores go into one JobGroup and offsite restores into another, and
        /// only non-empty groups are returned. Both kinds decrypt an optional key with the MSP PKI
        /// material, look up the target host, and resolve the source location from config, falling
        /// back to verifying the location described in the instruction.
        /// </summary>
        private MspEventArgs CreateJobGroupEventRestore(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ReceivedJobGroup
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var restoreJob = new JobGroup
                {
                    ID = Guid.NewGuid().ToString(),
                    JobList = new List<Job>(),
                    LastProcessAttempt = null
                };

                var offsiteRestoreJob = new JobGroup
                {
                    ID = Guid.NewGuid().ToString(),
                    JobList = new List<Job>(),
                    LastProcessAttempt = null
                };

                //Type was JobGroup because it comes as list
                var jobInstructions = JsonConvert.DeserializeObject<List<JobInstruction>>(payload);
                // The same payload is read three times as different classes, so index i names the
                // same JSON element in every list. The loop takes the type from jobInstructions
                // and the details from the typed list that matches; the other list also holds that
                // element but is not read at that index.
                var restoreJobInstructions = JsonConvert.DeserializeObject<List<RestoreJobInstruction>>(payload);
                var offsiteRestoreJobInstructions = JsonConvert.DeserializeObject<List<OffsiteRestoreJobInstruction>>(payload);

                for (int i = 0; i < jobInstructions.Count; i++)
                {
                    //Get the inner Job
                    JobInstruction jobInstruction = jobInstructions[i];


                    Job job = new Job
                    {
                        ID = Guid.NewGuid().ToString(),
                        HostId = jobInstruction.HostId,
                        HostName = jobInstruction.HostName,
                        HostLabel = jobInstruction.HostLabel,
                        ClusterId = jobInstruction.ClusterId,
                        VirtualMachineSystemId = jobInstruction.HostType == WelleRix.Contracts.Dto.Enums.Common.HostType.HyperV ? jobInstruction.VirtualMachineSystemId.ToUpper() : jobInstruction.VirtualMachineSystemId,
                        HostType = HostMapper.MapHostType(jobInstruction.HostType),
                        TriggerType = Vmb.SharedContracts.Data.Jobs.TriggerType.Api,
                        ScheduledTime = null,
                        OperationTime = DateTime.Now
                    };

                    switch (jobInstruction.InstructionType)
                    {
                        case InstructionType.RestoreJob:
                            var restoreJobInstruction = restoreJobInstructions[i];

                            job.VmName = restoreJobInstruction.OriginalVirtualMachineName;
                            // CustomerId is copied only for local restores; offsite restore jobs
                            // leave it unset.
                            job.CustomerId = restoreJobInstruction.CustomerId;

                            // A sandbox restore shows in the sub-operation type and, below, in
                            // both SandboxRestore and RestoreWithChecksumVerifications, which each
                            // take the instruction's SandboxRestore flag.
                            job.JobType = new JobType()
                            {
                                OperationType = JobOperationType.Restore,
                                SubOperationType = restoreJobInstruction.SandboxRestore ? JobSubOperationType.SandboxRestore : JobSubOperationType.Primary
                            };

                            // Don't bother decrypting if the decryption key is null
                            if (!String.IsNullOrEmpty(restoreJobInstruction.DecryptionKey))
                            {
                                // The key is decrypted in place on the instruction, using the
                                // material at MspPkiPath, so RestoreParameters.DecryptionKey below
                                // receives the decrypted value. An empty or null key passes
                                // through as it is.
                                restoreJobInstruction.DecryptionKey = PkcManager.DecryptFromBase64(providerFactory.ProfileFolderProvider.MspPkiPath, restoreJobInstruction.DecryptionKey);
                            }

                            // VersionTime must match yyyy-MM-dd HH:mm:ss exactly under the
                            // invariant culture and is parsed with
                            // DateTimeStyles.AdjustToUniversal. Any other shape throws
                            // FormatException and fails the payload as ALTERR_PAYLOADWORKER_002.
                            // VersionFormat is cast by its integer value, so that number alone
                            // picks the BackupVersionFormat member.
                            job.OperationParameters = new RestoreParameters()
                            {
                                DataStoreName = restoreJobInstruction.DatastoreName,
                                DecryptionKey = restoreJobInstruction.DecryptionKey,
                                DisableNicCard = restoreJobInstruction.DisableNicCard,
                                Overwrite = restoreJobInstruction.Overwrite,
                                LoadDecryptionKeyFromConfig = restoreJobInstruction.LoadDecryptionKeyFromConfig,
                                MainRestorePath = restoreJobInstruction.MainRestorePath,
                                VhdRestorePath = restoreJobInstruction.VhdRestorePath,
                                OldRestoreVmName = restoreJobInstruction.OriginalVirtualMachineName,
                                NewRestoreVmName = restoreJobInstruction.RestoredVirtualMachineName,
                                SandboxRestore = restoreJobInstruction.SandboxRestore,
                                RestoreWithChecksumVerifications = restoreJobInstruction.SandboxRestore,
                                VersionTime = DateTime.ParseExact(restoreJobInstruction.VersionTime, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal),
                                BackupVersionFormat = (BackupVersionFormat)restoreJobInstruction.VersionFormat,
                                SerializedExtraInformation = restoreJobInstruction.SerializedBackupVersionExtraInfo,
                            };

                            // Assigned on both paths below: from config, or, when the config
                            // lookup throws, by BackupLocationHelper from the location object
                            // carried in the instruction.
                            BackupLocation restoreLocation;

                            // Only checks whether host exists. Does not check if it is a valid Hyper-V remote host ! :)
                            using (var configUow = providerFactory.Config.GetConfigUow(true))
                            {
                                ((RestoreParameters)job.OperationParameters).RestoreToHost = configUow.Hosts.GetBase(restoreJobInstruction.RestoreToHostId);
                                try
                                {
                                    // Config is tried first, by the id of the instruction's
                                    // location. An exception of any kind here switches to the
                                    // fallback, not only a missing entry.
                                    restoreLocation = configUow.BackupLocations.Get(restoreJobInstruction.RestoreFromBackupLocation.Id);
                                }
                                catch (Exception dbException)
                                {
                                    Log(MethodBase.GetCurrentMethod().Name, "Backup location could not be resolved from config", dbException);

                                    BackupLocationAvailablityStatus backupLocationAvailablityStatus;
                                    bool pathExists;

                                    // Fallback while the same unit of work is still open. Its
                                    // status outputs are not consulted; only whether a location
                                    // came back matters, which the null check below decides.
                                    BackupLocationHelper.VerifyBackupLocation(
                                        providerFactory,
                                        restoreJobInstruction.RestoreFromBackupLocation,
                                        out restoreLocation,
                                        out backupLocationAvailablityStatus,
                                        out pathExists
                                    );
                                }
                            }

                            if (restoreLocation == null)
                            {
                                // Only happens if restore location from instruction, could not be resolved neither locally nor from DB
                                Log(MethodBase.GetCurrentMethod().Name, "Restore From Location could not be resolved or created");
                                throw new Exception("ALTERR_STUB_CD_001");
                            }

                            ((RestoreParameters)job.OperationParameters).RestoreFromLocation = restoreLocation;

                            // make sure there's no path/creds inside the backup location if it's a local location
                            if (restoreLocation is LocalBackupLocation localLocation)
                            {
                                // localLocation, restoreLocation and the RestoreFromLocation just
                                // assigned are one object. Clearing the share path and credentials
                                // here therefore changes what the job carries.
                                if (!String.IsNullOrEmpty(localLocation.SharedAsPath))
                                {
                                    // so we don't need to reset, both locally and in DB
                                    ((LocalBackupLocation)restoreLocation).SharedAsPath = null;
                                }

                                if (localLocation.SharedAsCredentials != null)
                                {
                                    // so we don't need to reset, both locally and in DB
                                    ((LocalBackupLocation)restoreLocation).SharedAsCredentials = null;
                                }
                            }

                            // Goes into the restore group; the offsite group is returned only if
                            // at least one offsite restore appears.
                            restoreJob.JobList.Add(job);
                            break;
                        case InstructionType.OffsiteRestoreJob:
                            // Mirrors the restore case with three differences. CustomerId is not
                            // copied. VersionTime is parsed without style flags and then labelled
                            // UTC by SpecifyKind, which changes only its Kind and not the clock
                            // value. A backup server source also gets its folder path from the
                            // instruction.
                            var offsiteRestoreJobInstruction = offsiteRestoreJobInstructions[i];
                            job.VmName = offsiteRestoreJobInstruction.OriginalVirtualMachineName;

                            job.JobType = new JobType()
                            {
                                OperationType = JobOperationType.OffsiteRestore,
                                SubOperationType = offsiteRestoreJobInstruction.SandboxRestore ? JobSubOperationType.SandboxRestore : JobSubOperationType.Primary
                            };

                            // Don't bother decrypting if the decryption key is null
                            if (!String.IsNullOrEmpty(offsiteRestoreJobInstruction.DecryptionKey))
                            {
                                // Same in-place decryption as for local restores, with the same
                                // MspPkiPath.
                                offsiteRestoreJobInstruction.DecryptionKey = PkcManager.DecryptFromBase64(providerFactory.ProfileFolderProvider.MspPkiPath, offsiteRestoreJobInstruction.DecryptionKey);
                            }

                            job.OperationParameters = new OffsiteRestoreParameters()
                            {
                                DataStoreName = offsiteRestoreJobInstruction.DatastoreName,
                                DecryptionKey = offsiteRestoreJobInstruction.DecryptionKey,
                                DisableNicCard = offsiteRestoreJobInstruction.DisableNicCard,
                                Overwrite = offsiteRestoreJobInstruction.Overwrite,
                                LoadDecryptionKeyFromConfig = offsiteRestoreJobInstruction.LoadDecryptionKeyFromConfig,
                                MainRestorePath = offsiteRestoreJobInstruction.MainRestorePath,
                                VhdRestorePath = offsiteRestoreJobInstruction.VhdRestorePath,
                                OldRestoreVmName = offsiteRestoreJobInstruction.OriginalVirtualMachineName,
                                NewRestoreVmName = offsiteRestoreJobInstruction.RestoredVirtualMachineName,
                                SandboxRestore = offsiteRestoreJobInstruction.SandboxRestore,
                                RestoreWithChecksumVerifications = offsiteRestoreJobInstruction.SandboxRestore,
                                VersionTime = DateTime.SpecifyKind(DateTime.ParseExact(offsiteRestoreJobInstruction.VersionTime, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture), DateTimeKind.Utc),
                                BackupVersionFormat = (BackupVersionFormat)offsiteRestoreJobInstruction.VersionFormat,
                                SerializedExtraInformation = offsiteRestoreJobInstruction.SerializedBackupVersionExtraInfo,
                            };

                            BackupLocation offsiteRestoreLocation;

                            // Only checks whether host exists. Does not check if it is a valid Hyper-V remote host ! :)
                            using (var configUow = providerFactory.Config.GetConfigUow(true))
                            {
                                ((OffsiteRestoreParameters)job.OperationParameters).RestoreToHost = configUow.Hosts.GetBase(offsiteRestoreJobInstruction.RestoreToHostId);
                                try
                                {
                                    // Same config-first lookup as the restore case; any exception
                                    // from Get triggers verification of the instruction's own
                                    // location.
                                    offsiteRestoreLocation = configUow.BackupLocations.Get(offsiteRestoreJobInstruction.RestoreFromBackupLocation.Id);
                                }
                                catch (Exception dbException)
                                {
                                    Log(MethodBase.GetCurrentMethod().Name, "Backup location could not be resolved from config", dbException);

                                    BackupLocationAvailablityStatus backupLocationAvailablityStatus;
                                    bool pathExists;

                                    BackupLocationHelper.VerifyBackupLocation(
                                        providerFactory,
                                        offsiteRestoreJobInstruction.RestoreFromBackupLocation,
                                        out offsiteRestoreLocation,
                                        out backupLocationAvailablityStatus,
                                        out pathExists
                                    );
                                }
                            }

                            if (offsiteRestoreLocation == null)
                            {
                                // Only happens if restore location from instruction, could not be resolved neither locally nor from DB
                                Log(MethodBase.GetCurrentMethod().Name, "Restore From Offsite Location could not be resolved or created");
                                throw new Exception("ALTERR_STUB_CD_001");
                            }
                            // The test reads the LocationType sent in the instruction, but the
                            // cast applies to the resolved object. If config returned a location
                            // of another kind, the cast throws InvalidCastException and the
                            // payload fails as ALTERR_PAYLOADWORKER_002. Otherwise the resolved
                            // location's RealmFolderPath is replaced with BackupFolderPath.
                            if (offsiteRestoreJobInstruction.RestoreFromBackupLocation.LocationType == BackupLocationType.BackupServer)
                            {
                                //Hack to handle server backup targets at restores in a more friendly way
                                ((ServerBackupLocation)offsiteRestoreLocation).RealmFolderPath = offsiteRestoreJobInstruction.BackupFolderPath;
                            }

                            ((OffsiteRestoreParameters)job.OperationParameters).RestoreFromLocation = offsiteRestoreLocation;

                            offsiteRestoreJob.JobList.Add(job);
                            break;
                        default:
                            // Any other type, such as a backup mixed into a restore array, stops
                            // the whole payload, and no partial groups are returned.
                            throw new Exception("ALTERR_PAYLOADWORKER_001");

                    }
                }

                // Content order is fixed: the restore group, if any, comes before the offsite
                // group. Example: [OffsiteRestore, Restore, OffsiteRestore] yields two items, a
                // group with one restore job followed by a group with two offsite restore jobs in
                // payload order.
                var payloadList = new List<object>();

                if (restoreJob.JobList.Count > 0)
                {
                    payloadList.Add(restoreJob);
                }
                if (offsiteRestoreJob.JobList.Count > 0)
                {
                    payloadList.Add(offsiteRestoreJob);
                }

                mspEventArgs.MspEventContent = payloadList;

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_002", e);
            }
        }

        /// <summary>
        /// Forwards an infrastructure update as ReceivedInfrastructureItem. The event content is
        /// the Reset value of an instruction, not the instruction itself.
        /// </summary>
        private MspEventArgs CreateInfrastructureUpdateEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ReceivedInfrastructureItem
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                //More than one is possible, but 99% of the time its 1
                var instructionsList = JsonConvert.DeserializeObject<List<InfrastructureUpdateInstruction>>(payload);

                // Each pass replaces MspEventContent with a new one-item list, so with several
                // instructions only the last Reset value remains. With an empty array
                // MspEventContent is never assigned here.
                foreach (var instruction in instructionsList)
                {
                    mspEventArgs.MspEventContent = new List<object>
                    {
                        instruction.Reset
                    };
                }

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }

        }

        /// <summary>
        /// Checks a backup location at once and answers in the response.
        /// SendToAgentForFurtherProcessing is not set. The response starts as NoOp and becomes
        /// Success once a one-item VerifyBackupLocationResponse list has been serialized into
        /// Payload, and the same response object is also the event content.
        /// </summary>
        private MspEventArgs CreateVerifyBackupLocationEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    MspEventType = MspEventType.VerifyBackupLocation
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.NoOp
                };

                var verifyBackupLocations = JsonConvert.DeserializeObject<List<VerifyBackupLocationInstruction>>(payload);

                //Usually 1 but its a list
                if (verifyBackupLocations.Count != 1)
                {
                    // Zero or several instructions are refused with a log entry. The code
                    // ALTERR_STUB_CD_001 is then rewrapped under the same code by the catch below.
                    Log(MethodBase.GetCurrentMethod().Name, "Only 1 Verify Backup Location can be processed at a time");
                    throw new Exception("ALTERR_STUB_CD_001");
                }

                var verifyBackupLocation = verifyBackupLocations.First();

                BackupLocation backupLocation;
                BackupLocationAvailablityStatus backupLocationAvailablityStatus;

                bool pathExists;

                BackupLocationHelper.VerifyBackupLocation(
                    providerFactory,
                    verifyBackupLocation.BackupLocation,
                    out backupLocation,
                    out backupLocationAvailablityStatus,
                    out pathExists
                );

                // The availability status is sent as its integer value and pathExists as
                // LocalOrUncPathExists. The resolved BackupLocation itself is not part of the
                // response.
                var verifyBackupLocationResponse = new VerifyBackupLocationResponse
                {
                    BackupLocationAvailabilityStatus = (int)backupLocationAvailablityStatus,

                    LocalOrUncPathExists = pathExists
                };

                mspEventArgs.InstructionResponse.Payload = JsonConvert.SerializeObject(
                    new List<VerifyBackupLocationResponse>
                    {
                        verifyBackupLocationResponse
                    }
                );

                // Success here means the check ran, not that the location is usable; the
                // availability status in the payload carries that.
                mspEventArgs.InstructionResponse.ResponseResult = ResponseResult.Success;

                mspEventArgs.MspEventContent = new List<object>
                {
                    verifyBackupLocationResponse
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_STUB_CD_001", e);
            }

        }

        /// <summary>
        /// Resolves a backup location, then reports one availability status per host listed in the
        /// instruction. Unlike VerifyBackupLocation it sets no MspEventContent, only the serialized
        /// response. A wrong count throws ALTERR_STUB_CD_003, and every exception is rewrapped as
        /// ALTERR_STUB_CD_002.
        /// </summary>
        private MspEventArgs CreateTestConnectionBackupLocationEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    MspEventType = MspEventType.TestConnectionBackupLocation
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.NoOp
                };

                var testBackupLocations = JsonConvert.DeserializeObject<List<TestConnectionBackupLocationInstruction>>(payload);

                //Usually 1 but its a list
                if (testBackupLocations.Count != 1)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Only 1 Test Connection Backup Location can be processed at a time");
                    throw new Exception("ALTERR_STUB_CD_003");
                }

                var testBackupLocation = testBackupLocations.First();

                BackupLocation backupLocation;
                BackupLocationAvailablityStatus backupLocationAvailablityStatus;

                bool pathExists;

                BackupLocationHelper.VerifyBackupLocation(
                    providerFactory,
                    testBackupLocation.BackupLocation,
                    out backupLocation,
                    out backupLocationAvailablityStatus,
                    out pathExists
                );

                List<HostStatusData> hostsData = new List<HostStatusData>();

                // One unit of work serves every host lookup in the loop and is disposed after the
                // last host.
                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    foreach (var hostId in testBackupLocation.HostIds)
                    {
                        // A host id that config cannot resolve gives null here. Reading its
                        // HostType then throws, which fails the whole request rather than
                        // reporting just that host.
                        var host = configUow.Hosts.GetBase(hostId);

                        // We don't test the mount path because agents are not aware of mount points
                        if (host.HostType == HostType.Cloud)
                        {
                            // Cloud hosts reuse the status from the single VerifyBackupLocation
                            // call above. Example: one Cloud host and one Hyper-V host give two
                            // entries, the Cloud one with the shared status and the other with its
                            // own test result.
                            hostsData.Add(new HostStatusData
                            {
                                HostId = hostId,
                                AvailablityStatus = (int)backupLocationAvailablityStatus
                            });
                        }
                        else
                        {
                            BackupLocationAvailablityStatus hostBackupLocationAvailabilityStatus;
                            // Tests the location resolved above from this host's side; each
                            // non-cloud host costs a separate helper call.
                            BackupLocationHelper.TestConnectionBackupLocation(providerFactory, host, backupLocation, out hostBackupLocationAvailabilityStatus);
                            hostsData.Add(new HostStatusData
                            {
                                HostId = hostId,
                                AvailablityStatus = (int)hostBackupLocationAvailabilityStatus
                            });
                        }
                    }
                }

                var testConnectionBackupLocationResponse = new TestConnectionBackupLocationResponse
                {
                    HostStatus = hostsData
                };

                mspEventArgs.InstructionResponse.Payload = JsonConvert.SerializeObject(
                    new List<TestConnectionBackupLocationResponse>
                    {
                        testConnectionBackupLocationResponse
                    }
                );

                mspEventArgs.InstructionResponse.ResponseResult = ResponseResult.Success;

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_STUB_CD_002", e);
            }
        }

        /// <summary>
        /// Looks up the stored error messages of one job and returns them mapped into a single
        /// ErrorMessage. The result is a one-item JobErrorMessageResponse list in Payload, and the
        /// same object is the event content. A wrong count throws ALTERR_STUB_CD_001, which the
        /// catch rewraps under the same code.
        /// </summary>
        private MspEventArgs CreateJobErrorMessageEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var jobErrorMessageResponse = new JobErrorMessageResponse();

                var mspEventArgs = new MspEventArgs
                {
                    MspEventType = MspEventType.JobErrorMessageQuery
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.NoOp
                };

                var requests = JsonConvert.DeserializeObject<List<JobErrorMessageInstruction>>(payload);

                if (requests.Count != 1)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Only 1 Job Error Message instruction can be processed at a time");
                    throw new Exception("ALTERR_STUB_CD_001");
                }

                var request = requests.First();

                var errorHistoryProvider = providerFactory.GetIErrorRepositoryProviderInstance();

                // The id returned by BeginErrorMessageQuery must be passed to both the fetch and
                // EndErrorMessageQuery.
                string queryId = errorHistoryProvider.BeginErrorMessageQuery();

                // Only the instruction's one job id is queried, though the call takes a list.
                List<ErrorMessage> cmcFullErrorMessages = errorHistoryProvider.GetFullErrorMessagesForJobs(
                    queryId,
                    new List<string>
                    {
                        request.JobId
                    }
                );

                errorHistoryProvider.EndErrorMessageQuery(queryId);

                // With no messages the response keeps its default ErrorMessage, and the result is
                // still Success.
                if (cmcFullErrorMessages.Any())
                {
                    // All messages of the job go to the mapper together with
                    // Utilities.ProductName, which produces the response's single ErrorMessage
                    // value.
                    jobErrorMessageResponse.ErrorMessage = CmcErrorNotificationMapper.Map(cmcFullErrorMessages, Utilities.ProductName);
                }

                mspEventArgs.InstructionResponse.Payload = JsonConvert.SerializeObject(
                    new List<JobErrorMessageResponse>
                    {
                        jobErrorMessageResponse
                    }
                );

                mspEventArgs.InstructionResponse.ResponseResult = ResponseResult.Success;

                mspEventArgs.MspEventContent = new List<object>
                {
                    jobErrorMessageResponse
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_STUB_CD_001", e);
            }
        }

        /// <summary>
        /// Answers whether a decryption key matches a stored hash. The key arrives encrypted and is
        /// decrypted with the MSP PKI material; it counts as correct if either of two derived
        /// values equals EcHash. With no try/catch here, a failed decryption or a wrong count
        /// surfaces as ALTERR_PAYLOADWORKER_005 from CreateMspEvent, wrapping the original
        /// exception.
        /// </summary>
        private MspEventArgs CreateVerifyDecryptionKeyEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            var mspEventArgs = new MspEventArgs
            {
                MspEventType = MspEventType.VerifyDecryptionKey
            };

            mspEventArgs.InstructionResponse = new InstructionResponse
            {
                RespondToInstructionType = instructionType,
                RespondToInstructionId = instructionId,
                TargetClientId = senderId,
                TargetClientType = senderType,
                ResponseResult = ResponseResult.NoOp
            };

            var verifyDecriptionKeysAndHashes = JsonConvert.DeserializeObject<List<VerifyDecryptionKeyInstruction>>(payload);

            if (verifyDecriptionKeysAndHashes.Count != 1)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Only 1 Verify Decryption Key instruction can be processed at a time");
                throw new Exception("ALTERR_STUB_CD_001");
            }

            var instruction = verifyDecriptionKeysAndHashes.First();


            // Decryption runs on every request; unlike the restore path, an empty key is not
            // skipped.
            var dcryptionKey = PkcManager.DecryptFromBase64(providerFactory.ProfileFolderProvider.MspPkiPath, instruction.DecryptionKey);
            // First candidate: HashPassword with the upper-cased VM system id and the decrypted
            // key, so system ids differing only in letter case give the same value.
            var decryptionKeyAlt = providerFactory.PasswordSecurity.HashPassword(instruction.VirtualMachineSystemId.ToUpper(), dcryptionKey);

            // Second candidate: an AES-256 EncryptionKey built from the decrypted key, the pepper
            // constant and the fixed numeric argument, reduced to its key check value as a string.
            var ecKeyHash = EncryptionKey.Create(EncryptionAlgorithm.Aes256, dcryptionKey, Constants.DedupPwdPepper, 100000).GenerateKeyCheckValue().ToString();

            // Either candidate matching is enough. string.Equals is an ordinal, case-sensitive
            // comparison, so EcHash must match character for character.
            var isKeyEqual = decryptionKeyAlt.Equals(instruction.EcHash) || ecKeyHash.Equals(instruction.EcHash);

            // The answer is a JSON array holding one boolean, for example [true].
            mspEventArgs.InstructionResponse.Payload = JsonConvert.SerializeObject(
                new List<bool>
                {
                    isKeyEqual
                }
            );

            mspEventArgs.InstructionResponse.ResponseResult = ResponseResult.Success;

            mspEventArgs.MspEventContent = new List<object>
            {
                isKeyEqual
            };

            return mspEventArgs;
        }

        /// <summary>
        /// Lists the subdirectories of a path, either where this code runs or on a Hyper-V host
        /// from config. With no try/catch here, every failure is reported through CreateMspEvent's
        /// ALTERR_PAYLOADWORKER_005.
        /// </summary>
        private MspEventArgs CreateDirectoryListEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {

            var directoryListResponse = new DirectoryListResponse();
            var mspEventArgs = new MspEventArgs
            {
                MspEventType = MspEventType.DirectoryListQuery,

                InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.NoOp
                }

            };

            var directoryListInstructions = JsonConvert.DeserializeObject<List<DirectoryListInstruction>>(payload);

            if (directoryListInstructions.Count != 1)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Only 1 Directory List instruction can be processed at a time");
                throw new Exception("ALTERR_STUB_CD_001");
            }

            var directoryListInstruction = directoryListInstructions.First();

            HostBase host = null;

            // An empty HostId means a local listing. A HostId that config cannot resolve also
            // leaves host null, so it falls back to a local listing too.
            if (!String.IsNullOrEmpty(directoryListInstruction.HostId))
            {
                using (var configUow = providerFactory.Config.GetConfigUow(true))
                {
                    host = configUow.Hosts.GetBase(directoryListInstruction.HostId);
                }

            }

            List<LannotoDirectoryInfo> subDirectories = null;

            // The local and the remote provider get the same path and IgnoreHiddenOrSystem flag;
            // only the remote one also needs the host.
            if (host == null)
            {
                subDirectories = providerFactory.AgentEnvironmentProvider.GetSubDirectories(
                    directoryListInstruction.DirectoryPath,
                    directoryListInstruction.IgnoreHiddenOrSystem
                );
            }
            else if (host.HostType == HostType.HyperV)
            {
                subDirectories = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetSubDirectories(
                    host,
                    directoryListInstruction.DirectoryPath,
                    directoryListInstruction.IgnoreHiddenOrSystem
                );

            }
            else
            {
                // Host types other than Hyper-V, Cloud included, are refused with
                // NotSupportedException.
                throw new NotSupportedException();
            }

            // An empty result leaves SubDirectories at the response's default, and the request
            // still succeeds.
            if (subDirectories.Any())
            {
                directoryListResponse.SubDirectories = LannotoDirectoryMapper.Map(subDirectories);
            }

            mspEventArgs.InstructionResponse.Payload = JsonConvert.SerializeObject(
                new List<DirectoryListResponse>
                {
                    directoryListResponse
                }
            );

            mspEventArgs.InstructionResponse.ResponseResult = ResponseResult.Success;

            mspEventArgs.MspEventContent = new List<object>
            {
                directoryListResponse
            };

            return mspEventArgs;
        }

        /// <summary>
        /// Lists drives that can serve as local backup locations, either locally or on a Hyper-V
        /// host. The response starts as SentToAgent and switches to Success once the payload is
        /// set. SendToAgentForFurtherProcessing is not set and no MspEventContent is attached.
        /// </summary>
        private MspEventArgs CreateDriveListEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    MspEventType = MspEventType.DriveListQuery
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var driveListInstructions = JsonConvert.DeserializeObject<List<DriveListInstruction>>(payload);

                //Usually 1 but its a list
                if (driveListInstructions.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                var assignDriveListInstruction = driveListInstructions.First();

                if (assignDriveListInstruction == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                HostBase host = null;

                // As in DirectoryList, a missing or unresolvable HostId leaves host null and
                // selects the local drive list.
                if (!String.IsNullOrEmpty(assignDriveListInstruction.HostId))
                {
                    using (var configUow = providerFactory.Config.GetConfigUow(true))
                    {
                        host = configUow.Hosts.GetBase(assignDriveListInstruction.HostId);
                    }

                }

                List<LocalBackupLocation> driveList;

                if (host == null)
                {
                    driveList = providerFactory.AgentEnvironmentProvider.GetLocalLocationList();
                }
                else
                {

                    // Cloud and every other non-Hyper-V type are refused with the same
                    // ALTERR_STUB_SA_MSP code, so the message cannot tell these cases apart.
                    switch (host.HostType)
                    {
                        case HostType.HyperV:
                            driveList = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).GetLocalLocationList(host);
                            break;
                        case HostType.Cloud:
                            throw new Exception("ALTERR_STUB_SA_MSP");
                        default:
                            throw new Exception("ALTERR_STUB_SA_MSP");


                    }
                }

                // LannotoDriveMapper turns the LocalBackupLocation list into the response's
                // DriveList.
                var mappedList = LannotoDriveMapper.Map(driveList);

                var DriveListResult = new DriveListResponse
                {
                    DriveList = mappedList
                };


                mspEventArgs.InstructionResponse.Payload = JsonConvert.SerializeObject(
                    new List<DriveListResponse>
                    {
                        DriveListResult
                    }
                );

                mspEventArgs.InstructionResponse.ResponseResult = ResponseResult.Success;

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Forwards one AssignLicenseKeyInstruction as MspEventType.AssignLicense. Nothing about
        /// the key is checked beyond the list holding exactly one non-null instruction.
        /// </summary>
        private MspEventArgs CreateAssignLicenseKeyEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.AssignLicense
                };
                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var assignLicenseKeyInstructions = JsonConvert.DeserializeObject<List<AssignLicenseKeyInstruction>>(payload);

                //Usually 1 but its a list
                if (assignLicenseKeyInstructions.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                //Get the inner assignLicenseKey
                var assignLicenseKeyInstruction = assignLicenseKeyInstructions.First();

                if (assignLicenseKeyInstruction == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    assignLicenseKeyInstruction,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Counterpart of CreateAssignLicenseKeyEvent for UnassignLicenseKeyInstruction, with the
        /// same count and null checks and the same error codes.
        /// </summary>
        private MspEventArgs CreateUnassignLicenseKeyEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.UnassignLicense
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var unassignLicenseKeyInstructions = JsonConvert.DeserializeObject<List<UnassignLicenseKeyInstruction>>(payload);

                //Usually 1 but its a list
                if (unassignLicenseKeyInstructions.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                //Get the inner unassignLicenseKey
                var unassignLicenseKeyInstruction = unassignLicenseKeyInstructions.First();

                if (unassignLicenseKeyInstruction == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    unassignLicenseKeyInstruction,
                };
                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Creates a folder under ParentPath, locally or on a Hyper-V host, and reports the outcome
        /// as a CreateNewFolderResult inside a successful response. No MspEventContent is attached,
        /// and any uncaught failure becomes ALTERR_PAYLOADWORKER_006.
        /// </summary>
        private MspEventArgs CreateCreateNewFolderEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    MspEventType = MspEventType.CreateNewFolderQuery
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var createNewFolderInstructions = JsonConvert.DeserializeObject<List<CreateNewFolderInstruction>>(payload);

                //Usually 1 but its a list
                if (createNewFolderInstructions.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                var createNewFolderInstruction = createNewFolderInstructions.First();

                if (createNewFolderInstruction == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }


                CreateNewFolderResult result = CreateNewFolderResult.Unknown;

                HostBase host = null;

                if (!String.IsNullOrEmpty(createNewFolderInstruction.HostId))
                {
                    using (var configUow = providerFactory.Config.GetConfigUow(true))
                    {
                        host = configUow.Hosts.GetBase(createNewFolderInstruction.HostId);

                        // Unlike DirectoryList and DriveList, a HostId that config cannot resolve
                        // fails the request here instead of falling back to a local operation.
                        if (host == null)
                        {
                            result = CreateNewFolderResult.HostNotFound;

                            throw new Exception("ALTERR_STUB_SA_MSP");
                        }

                    }

                }

                // These start as false and empty so that, if the Hyper-V call throws before
                // setting them, the result mapping below still has defined values.
                bool pathAlreadyExists = false;
                bool pathToParentExists = false;
                bool success = false;
                string fullNewPath = "";

                if (host == null)
                {
                    success = providerFactory.AgentEnvironmentProvider.CreateNewDirectory(
                        createNewFolderInstruction.ParentPath,
                        createNewFolderInstruction.NewFolderName,
                        out fullNewPath,
                        out pathToParentExists,
                        out pathAlreadyExists
                    );
                }
                else
                {

                    switch (host.HostType)
                    {
                        case HostType.HyperV:
                            // Only the remote call is guarded. An exception from the local
                            // AgentEnvironmentProvider call reaches the outer catch and fails the
                            // request instead of producing a result.
                            try
                            {
                                success = providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).CreateNewDirectory(
                                    host,
                                    createNewFolderInstruction.ParentPath,
                                    createNewFolderInstruction.NewFolderName,
                                    out fullNewPath,
                                    out pathToParentExists,
                                    out pathAlreadyExists
                                );
                            }
                            catch (Exception e)
                            {
                                // Out parameters the provider set before throwing are visible
                                // here. The failure is logged only when the path did not exist but
                                // its parent did, the one case the flags do not explain. In every
                                // case success becomes false and the flags decide the result.
                                if (!pathAlreadyExists
                                    && pathToParentExists)
                                {
                                    // This shouldn't ever happen
                                    Log(MethodBase.GetCurrentMethod().Name, "CreateNewDirectory Failed", e);
                                }
                                success = false;
                            }

                            break;
                        case HostType.Cloud:
                            throw new Exception("ALTERR_STUB_SA_MSP");
                        default:
                            throw new Exception("ALTERR_STUB_SA_MSP");
                    }
                }

                // Precedence is success, then an existing path, then a missing parent, else
                // Unknown. Example: success false with both flags false gives ParentPathNotFound,
                // and success false with both flags true gives PathAlreadyExists.
                if (success)
                {
                    result = CreateNewFolderResult.Success;
                }
                else if (pathAlreadyExists)
                {
                    result = CreateNewFolderResult.PathAlreadyExists;
                }
                else if (!pathToParentExists)
                {
                    result = CreateNewFolderResult.ParentPathNotFound;
                }
                else
                {
                    result = CreateNewFolderResult.Unknown;
                }

                // NewFolderPath is whatever the provider reported, and stays an empty string
                // unless the provider set it.
                var createNewFolderResponse = new CreateNewFolderResponse
                {
                    Result = result,
                    NewFolderPath = fullNewPath
                };

                mspEventArgs.InstructionResponse.Payload = JsonConvert.SerializeObject(
                    new List<CreateNewFolderResponse>
                    {
                        createNewFolderResponse
                    }
                );

                // ResponseResult is Success for every outcome that reaches here, including
                // PathAlreadyExists and ParentPathNotFound; the folder result in the payload tells
                // them apart.
                mspEventArgs.InstructionResponse.ResponseResult = ResponseResult.Success;

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Forwards one TestHostConnectionInstruction as TestHostConnection. The connection test
        /// itself does not run here.
        /// </summary>
        private MspEventArgs CreateTestHostConnectionEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.TestHostConnection
                };
                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var testHostConnectionInstructions = JsonConvert.DeserializeObject<List<TestHostConnectionInstruction>>(payload);

                //Usually 1 but its a list
                if (testHostConnectionInstructions.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                var testHostConnectionInstruction = testHostConnectionInstructions.First();

                if (testHostConnectionInstruction == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    testHostConnectionInstruction,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Forwards one HostAgentUpgradeInstruction with KeepResponseActive set to true. Among
        /// these handlers, only this one and CreateAbortJobEvent set it to true.
        /// </summary>
        private MspEventArgs CreateHostAgentUpgradeEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    KeepResponseActive = true,
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.HostAgentUpgrade
                };
                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var testHostConnectionInstructions = JsonConvert.DeserializeObject<List<HostAgentUpgradeInstruction>>(payload);

                //Usually 1 but its a list
                if (testHostConnectionInstructions.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                var testHostConnectionInstruction = testHostConnectionInstructions.First();

                if (testHostConnectionInstruction == null)
                {
                    throw new Exception("ALTERR_STUB_SA_MSP");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    testHostConnectionInstruction,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Forwards one ActiveModeUpdateInstruction, logging both the start of processing and the
        /// Active value it carries. Its validation failures use ALTERR_STUB_CD_MSP rather than the
        /// SA code of the other forwarders, and KeepResponseActive is explicitly false.
        /// </summary>
        private MspEventArgs CreateActiveModeUpdateEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Processing Active Mode");

                var mspEventArgs = new MspEventArgs
                {
                    KeepResponseActive = false,
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.ActiveModeUpdate
                };
                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var activeModeUpdateInstructions = JsonConvert.DeserializeObject<List<ActiveModeUpdateInstruction>>(payload);

                //Usually 1 but its a list
                if (activeModeUpdateInstructions.Count != 1)
                {
                    throw new Exception("ALTERR_STUB_CD_MSP");
                }

                var activeModeUpdateInstruction = activeModeUpdateInstructions.First();

                if (activeModeUpdateInstruction == null)
                {
                    throw new Exception("ALTERR_STUB_CD_MSP");
                }

                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, String.Format("Active Mode: {0}", activeModeUpdateInstruction.Active));


                mspEventArgs.MspEventContent = new List<object>
                {
                    activeModeUpdateInstruction
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_006", e);
            }
        }

        /// <summary>
        /// Forwards only the first RediscoverInstruction, without a count check. An empty array or
        /// a leading null fails with ALTERR_PAYLOADWORKER_008, and elements after the first are
        /// dropped.
        /// </summary>
        private MspEventArgs CreateRediscoverEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.Rediscover
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var rediscoverInstructions = JsonConvert.DeserializeObject<List<RediscoverInstruction>>(payload);

                var firstRediscoverInstruction = rediscoverInstructions.FirstOrDefault();

                if (firstRediscoverInstruction == null)
                {
                    // Only happens if no instructions were deserialized
                    Log(MethodBase.GetCurrentMethod().Name, "No job instructions were deserialized");
                    throw new Exception("ALTERR_PAYLOADWORKER_008");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    firstRediscoverInstruction,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_002", e);
            }
        }

        /// <summary>
        /// Same first-element pattern as Rediscover, for AbortJobInstruction, with
        /// KeepResponseActive set to true.
        /// </summary>
        private MspEventArgs CreateAbortJobEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    KeepResponseActive = true,
                    MspEventType = MspEventType.AbortJob
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var abortJobInstructions = JsonConvert.DeserializeObject<List<AbortJobInstruction>>(payload);

                var firstAbortJobInstruction = abortJobInstructions.FirstOrDefault();

                if (firstAbortJobInstruction == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "No job instructions were deserialized");
                    throw new Exception("ALTERR_PAYLOADWORKER_008");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    firstAbortJobInstruction,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_002", e);
            }
        }

        /// <summary>
        /// First-element forwarder for NotificationServiceOverrideInstruction; failures are
        /// rewrapped as ALTERR_PAYLOADWORKER_002.
        /// </summary>
        private MspEventArgs CreateNotificationServiceOverrideEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = true,
                    MspEventType = MspEventType.NotificationServiceOverride
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var instruction = JsonConvert.DeserializeObject<List<NotificationServiceOverrideInstruction>>(payload);

                var firstInstruction = instruction.FirstOrDefault();

                if (firstInstruction == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "No instructions were deserialized");
                    throw new Exception("ALTERR_PAYLOADWORKER_008");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    firstInstruction,
                };

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_002", e);
            }
        }

        /// <summary>
        /// Partly handled here. SendToAgentForFurtherProcessing is false while the response still
        /// says SentToAgent, and the MSP provider's signaler reconnection interval is set from the
        /// first instruction's SignalerTimerSeconds.
        /// </summary>
        private MspEventArgs CreateAgentIntervalsOverrideEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = false,
                    MspEventType = MspEventType.AgentMspIntervalsOverride
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var instruction = JsonConvert.DeserializeObject<List<AgentMspIntervalsInstruction>>(payload);

                var firstInstruction = instruction.FirstOrDefault();

                if (firstInstruction == null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "No instructions were deserialized");
                    throw new Exception("ALTERR_PAYLOADWORKER_008");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    firstInstruction,
                };

                // Called only after validation, so an empty payload changes nothing. An exception
                // here discards the event and is reported as ALTERR_PAYLOADWORKER_002.
                providerFactory.MspProvider.SetSignalerReconnectionInterval(firstInstruction.SignalerTimerSeconds);

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_002", e);
            }
        }

        /// <summary>
        /// Not forwarded to the agent. After validating the first ClearMspDataInstruction, it
        /// resets and stops the MSP provider before returning the event.
        /// </summary>
        private MspEventArgs CreateClearDataEvent(string payload, InstructionType instructionType, string instructionId, string senderId, ClientType senderType)
        {
            try
            {
                var mspEventArgs = new MspEventArgs
                {
                    SendToAgentForFurtherProcessing = false,
                    MspEventType = MspEventType.ClearData
                };

                mspEventArgs.InstructionResponse = new InstructionResponse
                {
                    RespondToInstructionType = instructionType,
                    RespondToInstructionId = instructionId,
                    TargetClientId = senderId,
                    TargetClientType = senderType,
                    ResponseResult = ResponseResult.SentToAgent
                };

                var instruction = JsonConvert.DeserializeObject<List<ClearMspDataInstruction>>(payload);

                var firstInstruction = instruction.FirstOrDefault();

                if (firstInstruction == null)
                {
                    // Only happens if no instructions were deserialized
                    Log(MethodBase.GetCurrentMethod().Name, "No instructions were deserialized");
                    throw new Exception("ALTERR_PAYLOADWORKER_008");
                }

                mspEventArgs.MspEventContent = new List<object>
                {
                    firstInstruction,
                };

                // Reset the MSP state and stop the MSP connection.
                providerFactory.MspProvider.ResetMspState();
                // Stop runs after ResetMspState. If the reset throws, Stop is never reached and
                // the error is reported as ALTERR_PAYLOADWORKER_002.
                providerFactory.MspProvider.Stop();

                return mspEventArgs;
            }
            catch (Exception e)
            {
                throw new Exception("ALTERR_PAYLOADWORKER_002", e);
            }
        }

        #region Misc

        /// <summary>
        /// Traces through logProvider under a label built from this class's full type name and the
        /// given method name, using the exception overload only when ex is supplied. In an
        /// interactive session the text, without the exception, is also written to the console.
        /// </summary>
        private void Log(string type, string text, Exception ex = null)
        {
            if (logProvider == null)
            {
                return;
            }
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), type), text);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(this.GetType().ToString(), type), text, ex);
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }

        #endregion
    }
}
