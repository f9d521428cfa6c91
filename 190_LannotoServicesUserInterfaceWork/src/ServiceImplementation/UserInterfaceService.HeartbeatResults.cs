/*
 * Each of these members of the partial user-interface service builds one piece of a polling
 * response. It turns a callback dictionary, an earlier poll's return or an agent-service call into
 * a result object that carries a SimpleResponse. The agent calls pass the session token, and for
 * restores the connected host, from the Session singleton. File-level and Exchange item-level
 * restore polling depend on extracting flags in Session, which must be set before progress is
 * requested. These methods clear those flags when extraction finishes or fails, so later polls get
 * an idle success response. Each method catches exceptions, traces them through logProvider and
 * returns a failure result instead of throwing, or null in the replication case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Constants;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.MspClient;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Support;
using Newtonsoft.Json;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using ReplicationMapper = Lannoto.Services.UserInterface.Worker.Mappers.ReplicationMapper;
using OperationControllerStatus = Lannoto.Vmb.SharedContracts.Data.Controllers.OperationControllerStatus;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService, IUserInterfaceProduct, IUserInterfaceConnectivity,
        IUserInterfaceJobHandling, IUserInterfaceDashboard, IUserInterfaceHosts, IUserInterfaceVirtualMachineSummary,
        IUserInterfaceReporting, IUserInterfaceNotifications, IUserInterfaceBackupScheduling,
        IUserInterfaceSandboxRestore, IUserInterfaceBackupLocationPools, IUserInterfaceBackupLocations,
        IUserInterfaceBackupRetention, IUserInterfaceDriveExclusion, IUserInterfaceFileExplorer,
        IUserInterfaceMasterEncryptionKey, IUserInterfaceRestore, IUserInterfaceFileLevelRestore,
        IUserInterfaceInstantBoot, IUserInterfaceExchangeItemLevelRestore, IUserInterfaceNotificationSettings,
        IUserInterfaceOffsiteCopySettings, IUserInterfaceStartFromScratch,
        IUserInterfaceFreeSpaceWizard, IUserInterfaceRdfShrink, IUserInterfaceLicensing,
        IUserInterfaceCentralMonitoringConsole, IUserInterfaceLiveChat,
        IUserInterfaceErrorReporting, IUserInterfaceAdvancedSettings, IUserInterfaceCloudManagementConsole,
        IUserInterfaceDataVerification,
        IUserInterfaceMaintenance, IUserInterfaceReplication, IUserInterfaceProxySettings,
        IUserInterfaceProfileMigration
    {
        /// <summary>
        /// Only callbacks whose type is ReplicationBootStatus are used, and other entries are
        /// skipped. Each matching Argument is cast to List&lt;ReplicationBootStatus&gt;, and every
        /// entry is mapped to a brief that carries Utilities.ProductName. An empty dictionary, or
        /// one with no matching type, returns a new result with nothing added.
        /// </summary>
        private ReplicationBootStatusCallbackResult GetReplicationBootStatus(
            Dictionary<string, CallbackArgument> callbacks)
        {
            try
            {
                ReplicationBootStatusCallbackResult replicationBootStatusCallbackResult =
                    new ReplicationBootStatusCallbackResult();

                foreach (KeyValuePair<string, CallbackArgument> callback in callbacks)
                {
                    if (callback.Value.CallbackType == CallbackArgumentType.ReplicationBootStatus)
                    {
                        // The cast throws if the argument holds any other type. The catch below
                        // then turns that into a null return.
                        foreach (var replicationBootStatus in
                                 (List<ReplicationBootStatus>)callback.Value.Argument)
                        {
                            replicationBootStatusCallbackResult.ReplicationBootStatus.Add(
                                ReplicationMapper.ToReplicationBootStatusBrief(replicationBootStatus,
                                    Utilities.ProductName));
                        }
                    }
                }

                return replicationBootStatusCallbackResult;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                // This is the only method here that returns null on failure rather than a result
                // with a failure response, so callers must check for null.
                return null;
            }
        }

        /// <summary>
        /// The agent is polled once per call for the next batch of extracted file entries. Each
        /// entry becomes a ProcessedFileBrief, and running success and failure totals are kept in
        /// Session across calls until the agent reports that extraction has ended.
        /// </summary>
        public FileLevelRestoreHeartbeatResult GetFileLevelRestoreProgress(IAgentService agentService)
        {
            try
            {
                // With no extraction in progress, the method returns success with a null
                // HeartbeatResult. This lets a caller poll on every cycle without first checking
                // whether a restore is running.
                if (!Session.Instance.FileLevelRestoreExtracting)
                {
                    return new FileLevelRestoreHeartbeatResult()
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                        HeartbeatResult = null
                    };
                }
                FileLevelRestoreResult fileLevelRestoreResult = null;
                ServiceReturn serviceReturn = null;
                
               // The call is keyed by the virtual disk of the ruleset stored in Session, so that
               // ruleset must be set whenever FileLevelRestoreExtracting is true. If the out
               // result comes back null, the ErrorMessage read below throws and ends in the catch
               // block.
               serviceReturn = agentService.ItemLevelRestoreGetResults(Session.Instance.SessionToken,
                    Session.Instance.FlrConnectedToHost, Session.Instance.FileLevelRestoreExtractRulesetBrief.VirtualDiskId,
                    out fileLevelRestoreResult);
                // The error embedded in the result is checked before the call's return status. A
                // result that has both therefore reports code _016, not _017.
                if (fileLevelRestoreResult.ErrorMessage != null)
                {
                    ServiceReturn resultErrorReturn =
                        new ServiceReturn(ServiceReturnResult.Error, fileLevelRestoreResult.ErrorMessage);
                    return new FileLevelRestoreHeartbeatResult
                    {
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_016",
                            ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                            logProvider, MethodBase.GetCurrentMethod().Name, resultErrorReturn),
                        HeartbeatResult = null
                    };
                }
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return new FileLevelRestoreHeartbeatResult()
                    {
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_017",
                            ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                            logProvider, MethodBase.GetCurrentMethod().Name, serviceReturn),
                        HeartbeatResult = null
                    };
                }
                // Completion needs both EndOfResult and an empty Result array. A final batch that
                // still holds entries is reported as progress, and completion is reported on a
                // later poll. On completion the operation for the disk is ended, the totals are
                // reset and the flag is cleared, so the next call takes the idle path.
                if (fileLevelRestoreResult.EndOfResult && fileLevelRestoreResult.Result.Length == 0)
                {
                    EndOperation(Session.Instance.FileLevelRestoreExtractRulesetBrief.VirtualDiskId);
                    Session.Instance.FileLevelRestoreSuccessfulFiles = 0;
                    Session.Instance.FileLevelRestoreFailedFiles = 0;
                    Session.Instance.FileLevelRestoreExtracting = false;
                    return new FileLevelRestoreHeartbeatResult()
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                        HeartbeatResult = new FileLevelRestoreHeartbeatBrief
                        {
                            Completed = true
                        }
                    };
                }

                // The percentage comes from double division and is truncated by the int cast. For
                // example, 37 of 120 gives 30.83, which becomes 30. Every file in this batch
                // carries the same progress value.
                int progress = (int)((double)fileLevelRestoreResult.CurrentProgress /
                                     (double)fileLevelRestoreResult.MaxProgress * 100);
                List<ProcessedFileBrief> processedFileBriefs = new List<ProcessedFileBrief>();
                foreach (string resultEntry in fileLevelRestoreResult.Result)
                {
                    string FilePath = string.Copy(resultEntry);
                    string fileErrorMessage = string.Empty;
                    
                    // An entry is either a bare path or "path|message". Only the first two split
                    // parts are kept, so "C:\a.txt|Access denied" gives the path C:\a.txt and the
                    // message "Access denied". Any text after a second '|' is dropped.
                    if (FilePath.Contains('|'))
                    {
                        var splittedStrings = FilePath.Split('|');
                        FilePath = splittedStrings[0];
                        fileErrorMessage = splittedStrings[1];
                    }

                    // Status 0 means extracted, 1 means the user chose to skip the file (the
                    // SkippedFileException marker), and 2 means any other error. An entry written
                    // as "path|", with an empty message, counts as a success.
                    if (fileErrorMessage == string.Empty)
                    {
                        processedFileBriefs.Add(new ProcessedFileBrief()
                        {
                            FilePath = FilePath,
                            Progress = progress,
                            Status = 0
                        });
                    }
                    else if (fileErrorMessage == "SkippedFileException")
                    {
                        // The skip marker is replaced by a fixed user-facing sentence instead of
                        // being shown as it stands.
                        var processedFileBrief = new ProcessedFileBrief
                        {
                            FilePath = FilePath,
                            ErrorMessage = "You have chosen to skip this file",
                            Progress = progress,
                            Status = 1
                        };

                        processedFileBriefs.Add(processedFileBrief);

                    }
                    else
                    {
                        var processedFileBrief = new ProcessedFileBrief
                        {
                            FilePath = FilePath,
                            Progress = progress,
                            ErrorMessage = fileErrorMessage,
                            Status = 2
                        };
                        processedFileBriefs.Add(processedFileBrief);
                    }
                    
                   
                }

                // The totals add onto the Session values from earlier polls, and only the
                // completion branch resets them. Skipped files (status 1) count in neither total.
                Session.Instance.FileLevelRestoreSuccessfulFiles +=
                    processedFileBriefs.Count(x => x.Status.Equals(0));
                Session.Instance.FileLevelRestoreFailedFiles +=
                    processedFileBriefs.Count(x => x.Status.Equals(2));
                    
                
                // The response carries only this batch's file briefs, next to the cumulative
                // totals. A caller that wants the full list has to append the briefs from
                // successive polls.
                return new FileLevelRestoreHeartbeatResult()
                {
                    Progress = progress,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                    HeartbeatResult = new FileLevelRestoreHeartbeatBrief
                    {
                        Completed = false,
                        FileBriefList = processedFileBriefs, 
                        SuccessfulFiles = Session.Instance.FileLevelRestoreSuccessfulFiles,
                        FailedFiles = Session.Instance.FileLevelRestoreFailedFiles
                        
            
                    }
                };
            }
            catch (Exception error)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, error);
                // Clearing the flag means that after any failure, including a null result from the
                // agent, later polls return the idle success response instead of calling the agent
                // again.
                Session.Instance.FileLevelRestoreExtracting = false;
                return new FileLevelRestoreHeartbeatResult()
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_018",
                        ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ""),
                    HeartbeatResult = null
                };
            }
        }

        /// <summary>
        /// This polls the agent for Exchange item-level extraction progress using both the general
        /// session token and the Exchange session token kept in Session. It returns the mapped
        /// progress while extraction runs and once more on the poll where it stops.
        /// </summary>
        public ExchangeLevelRestoreHeartbeatResult GetExchangeLevelRestoreProgress(IAgentService agentService)
        {
            try
            {
                if (!Session.Instance.ExchangeLevelRestoreExtracting)
                {
                    return new ExchangeLevelRestoreHeartbeatResult()
                    {
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty),
                        ExchangeExtractionProgress = null
                    };
                }

                ExchangeExtractionProgress exchangeExtractionProgress = null;

                ServiceReturn serviceReturn = agentService.ExchangeItemLevelRestoreGetExtractionProgress(
                    Session.Instance.SessionToken, Session.Instance.FlrConnectedToHost, out exchangeExtractionProgress,
                    Session.Instance.ExchangeSessionToken);

                // The agent's own ReturnResult is passed to the failure mapping here. The
                // file-level path instead always passes Error.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return new ExchangeLevelRestoreHeartbeatResult()
                    {
                        ExchangeExtractionProgress = null,
                        SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_019",
                            serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "",
                            logProvider, MethodBase.GetCurrentMethod().Name, serviceReturn)
                    };
                }

                // The flag is cleared when the agent reports the extraction is no longer running.
                // The final progress is still mapped and returned in this same response, so the
                // caller sees the terminal state once before polls go idle.
                if (!exchangeExtractionProgress.Running)
                {
                    Session.Instance.ExchangeLevelRestoreExtracting = false;
                }

                return new ExchangeLevelRestoreHeartbeatResult()
                {
                    ExchangeExtractionProgress =
                        ExchangeItemLevelRestoreMapper.Map(exchangeExtractionProgress, false),
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
            }
            catch (Exception e)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, e);
                // An exception also stops further Exchange polling, so a failed poll is not
                // retried on the next cycle.
                Session.Instance.ExchangeLevelRestoreExtracting = false;
                return new ExchangeLevelRestoreHeartbeatResult()
                {
                    ExchangeExtractionProgress = null,
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_020",
                        ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "")
                };
            }
        }

        /// <summary>
        /// This lists the agent's current activity as job briefs, excluding entries whose status is
        /// Success. Because Status is nullable, an entry with no status compares unequal to Success
        /// and is kept.
        /// </summary>
        private ActivityStreamResult GetActivityStream(IAgentService agentService)
        {
            try
            {
                var activities = new List<JobBrief>();
                Lannoto.Contracts.Data.Services.ServiceReturn<List<ProgressContainer>> result =
                    agentService.GetActivity(Session.Instance.SessionToken);
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    List<ProgressContainer> returnData = result.ReturnData;
                    activities.AddRange(returnData.Where(delegate(ProgressContainer progress)
                    {
                        OperationControllerStatus? status = progress.Status;
                        OperationControllerStatus success = OperationControllerStatus.Success;
                        return !(status == success);
                    }).Select(delegate(ProgressContainer progress)
                    {
                        JobBrief item = JobMapper.MapProgress(progress);
                        return item;
                    }));
                }

                // The result is built before the return status is checked. A failed agent call
                // therefore yields an empty Jobs list with a failure response, while an exception
                // yields Jobs set to null.
                var activityStreamResult = new ActivityStreamResult
                {
                    Jobs = activities,
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    return activityStreamResult;
                }

                activityStreamResult.SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_021",
                    result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                // Only the agent's return message is traced here, because no exception exists on
                // this path.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, result.ReturnMessage);
                return activityStreamResult;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return new ActivityStreamResult
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_022",
                        ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ""),
                    Jobs = null
                };
            }
        }

        /// <summary>
        /// This asks the agent for immutable backup locations at risk and wraps them with a success
        /// or failure response. As with the activity stream, a non-success return still carries
        /// whatever list the agent supplied.
        /// </summary>
        private ImmutableBackupLocationsAtRiskResult GetImmutableBackupLocationsAtRisk(IAgentService agentService)
        {
            try
            {
                List<ImmutableBackupLocationAtRisk> backupLocationsAtRisk =
                    new List<ImmutableBackupLocationAtRisk>();
                // The out parameter replaces the empty list created above. If the agent leaves it
                // null, the ToList call throws and the catch returns a null list.
                ServiceReturn serviceReturn =
                    agentService.GetImmutableBackupLocationsAtRisk(Session.Instance.SessionToken,
                        out backupLocationsAtRisk);
                
                var immutableBackupLocationsAtRiskResult = new ImmutableBackupLocationsAtRiskResult
                {
                    BackupLocationsAtRisk = backupLocationsAtRisk.ToList(),
                    SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                };
                
                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    return immutableBackupLocationsAtRiskResult;
                }

                immutableBackupLocationsAtRiskResult.SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_021",
                    serviceReturn.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "");
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, serviceReturn.ReturnMessage);
                return immutableBackupLocationsAtRiskResult;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return new ImmutableBackupLocationsAtRiskResult()
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_022",
                        ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ""),
                    BackupLocationsAtRisk = null
                };
            }
        }

        /// <summary>
        /// This derives session validity from an earlier poll's ServiceReturn instead of calling
        /// the agent. Only SessionTokenNotValid marks the token invalid; any other result,
        /// including general errors, counts as valid.
        /// </summary>
        private SessionTokenStatusResult GetSessionTokenStatusResult(ServiceReturn pollServiceReturn)
        {
            try
            {
                if (pollServiceReturn.ReturnResult == ServiceReturnResult.SessionTokenNotValid)
                {
                    return new SessionTokenStatusResult(true)
                    {
                        SessionTokenValid = false
                    };
                }

                return new SessionTokenStatusResult(true)
                {
                    SessionTokenValid = true
                };
            }
            catch (Exception ex)
            {
                // A null pollServiceReturn throws on the property read. The method then reports
                // the token as invalid, together with a failure response.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return new SessionTokenStatusResult(true)
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_031",
                        ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ""),
                    SessionTokenValid = false
                };
            }
        }

        /// <summary>
        /// This reads the link status to the MSP portal from the agent and maps it to a brief on
        /// success. On a non-success return, Status is null and the response uses a fixed Error
        /// result with code _410.
        /// </summary>
        private MspPortalLinkStatusResult GetMspPortalLinkStatusResult(IAgentService agentService)
        {
            try
            {
                MspStatus mspStatus;
                ServiceReturn result = agentService.MspGetStatus(Session.Instance.SessionToken, out mspStatus);
                if (result.ReturnResult == ServiceReturnResult.Success)
                {
                    MspStatusBrief link = MspMapper.Map(mspStatus);
                    return new MspPortalLinkStatusResult
                    {
                        Status = link,
                        SimpleResponse = ResponseMapper.MapSuccess(string.Empty)
                    };
                }

                // Unlike the activity stream, this path does not trace the agent's return message,
                // and it uses the same code as the exception path below.
                return new MspPortalLinkStatusResult
                {
                    Status = null,
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_410", ServiceReturnResult.Error,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, "")
                };
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return new MspPortalLinkStatusResult
                {
                    SimpleResponse = ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_410", ServiceReturnResult.Error,
                        ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, ""),
                    Status = null
                };
            }
        }
    }
}
