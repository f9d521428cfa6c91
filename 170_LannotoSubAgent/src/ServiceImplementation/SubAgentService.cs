/*
 * Exposes a single shared WCF service object whose operations may run concurrently, covering
 * connection checks and login, error-report handling and Exchange item-level restore. Authenticate
 * checks local admin credentials, then reuses the token saved on disk or creates and saves a GUID
 * token, and caches it in memory. Every other secured call passes its session token to
 * VerifySessionToken first and returns AccessDenied with its own error code when the check fails.
 * Exceptions are caught in every method that has a try block and returned as an Error result with
 * a coded exception, so a failure shows up as a result value rather than a fault. The Exchange
 * methods all delegate to one ExchangeRestoreProvider field, created by
 * ExchangeItemLevelRestoreInitialize and shared by every caller because the instance is a
 * singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Reflection;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Session;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.History;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Vmware;
using Lannoto.SubAgent;
using Lannoto.SubAgent.ServiceImplementation;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using Lannoto.Contracts.Data.Messages;
using Lannoto.SubAgent.Maintenance;

namespace Lannoto.SubAgent.ServiceImplementation
{
    [ServiceBehaviorAttribute( InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public partial class SubAgentService : Interface.ISubAgentService,
                                           Interface.ISubAgentConnectionManagement,
                                           Interface.ISubAgentControllerOperations,
                                           Interface.ISubAgentSnapshotOperations,
                                           Interface.ISubAgentHostEnvironmentOperations,
                                           Interface.ISubAgentRestoreOperations,
                                           Interface.ISubAgentItemLevelRestore,
                                           Interface.ISubAgentExchangeItemLevelRestore,
                                           Lannoto.SubAgent.Interface.ISubAgentMaintenance,
                                           Interface.ISubAgentErrorReport

    {
        //<internalControllerOperations>
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// SortedList keeps its entries ordered by the string key, and its Add throws on a
        /// duplicate key.
        /// </summary>
        private readonly SortedList<string, IGroupOperationController> controllers = new SortedList<string, IGroupOperationController>();
        private readonly SortedList<string, DateTime?> lastPollTimestamps = new SortedList<string, DateTime?>();
        /// <summary>
        /// Holds the token from the latest successful Authenticate, replacing the previous one; the
        /// service is a singleton, so every client sees the same value.
        /// </summary>
        private string cachedToken;
        private readonly List<JobGroupRemote> jobGroupsRemoteQueue = new List<JobGroupRemote>();
        /// <summary>
        /// GetHardwareId returns this field unchanged, so callers get null while it is unassigned.
        /// </summary>
        private string hardwareId;
        private readonly IHostEnvironmentProvider hypervHostEnvironmentProvider;
        //</internalControllerOperations>

        public IJobManager JobManager;
        //<internalRestoreOperations>
        public IArchivedJobProvider ArchivedJobProvider;
        //</internalRestoreOperations>

        //<internalHistoryProvider>
        public IErrorRepositoryProvider ErrorRepositoryProvider;
        //</internalHistoryProvider>

        //<internalVirtualMachineSummaryProvider>
        public IVirtualMachineSummaryProvider VirtualMachineSummaryProvider;
        //</internalVirtualMachineSummaryProvider>

        //<internalVmwareBackupConfigurationProvider>
        private IVmwareConfigurationProvider vmwareBackupConfiguration;
        //</internalVmwareBackupConfigurationProvider>

        //<internalHostProvider>
        private IHostEnvironmentProvider vmwareHostEnvironmentProvider;

        /// <summary>
        /// Each ExchangeItemLevelRestoreInitialize replaces this after disposing the old provider.
        /// Because the instance is shared, a second Initialize from any client also replaces the
        /// provider that earlier callers are still using.
        /// </summary>
        private IExchangeRestoreProvider ExchangeRestoreProvider;

        //</internalHostProvider>

        private DateTime lastPollingTimerElapsedSignalTime;

        #region Connection Management

        /// <summary>
        /// Needs no session token and always returns Ok, so a client can check that the endpoint
        /// answers before it authenticates.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn TestConnection()
        {
            return new Interface.Data.SubAgentServiceReturn(Interface.Data.SubAgentServiceReturnResult.Ok);
        }

        /// <summary>
        /// The answer is in the out flag, not the return value: an unknown token still returns Ok
        /// with authenticated false. Only an exception produces Error.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn IsAuthenticated(string sessionToken, out bool authenticated)
        {
            // Set first so that both the rejected-token path and the exception path report false.
            authenticated = false;

            try
            {
                if (VerifySessionToken(sessionToken))
                {
                    authenticated = true;
                }
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_001", ex));
            }
        }

        /// <summary>
        /// On valid credentials the token is read from disk, or a new one is created and saved when
        /// the disk value is empty. Repeated successful logins therefore get the same token until
        /// the stored one changes. Bad credentials return InvalidCredentials with an empty token.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn Authenticate(string username, string password, string domain,
            out string authenticationToken)
        {
            authenticationToken = string.Empty;

            try
            {
                var hostConnectionResponse = providerFactory.WindowsConnectionProvider.AuthenticateLocalAdminUsingWindowsCredentials(username, password, domain);

                // None means the credentials were accepted. Any other reason falls through to the
                // logged InvalidCredentials path below.
                if (hostConnectionResponse.FailedHostConnectionReason == FailedHostConnectionReason.None)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Authenticated as admin successful", null);

                    authenticationToken = providerFactory.WindowsConnectionProvider.GetAuthenticationTokenFromDisk();

                    Log(MethodBase.GetCurrentMethod().Name, "Authentication Token retrieved from disk", null);

                    // On a host with no saved token the disk read is null or empty, so
                    // Guid.NewGuid().ToString() gives a 36-character hyphenated string that
                    // becomes the token.
                    if (String.IsNullOrEmpty(authenticationToken))
                    {
                        var newAuthenticationToken = Guid.NewGuid().ToString();

                        Log(MethodBase.GetCurrentMethod().Name, "Authentication Token is empty. Creating with a new GUID", null);

                        // Saved before it is returned so that a later login reads the same value
                        // back from disk instead of making another GUID.
                        providerFactory.WindowsConnectionProvider.SaveAuthenticationTokenToDisk(newAuthenticationToken);

                        Log(MethodBase.GetCurrentMethod().Name, "Authentication Token saved to disk", null);

                        authenticationToken = newAuthenticationToken;
                    }

                    if (!String.IsNullOrEmpty(authenticationToken))
                    {
                        // Overwrites any token cached by an earlier login.
                        cachedToken = authenticationToken;

                        Log(MethodBase.GetCurrentMethod().Name, "Authentication Token Cached", null);
                    }

                    return new Interface.Data.SubAgentServiceReturn(Interface.Data.SubAgentServiceReturnResult.Ok);
                }

                // The failure reason enum is written into the log message. The caller only
                // receives InvalidCredentials, with no exception attached.
                Log(MethodBase.GetCurrentMethod().Name, string.Format("Could not authenticate as admin. Failed Reason: {0}", hostConnectionResponse.FailedHostConnectionReason), null);

                return new Interface.Data.SubAgentServiceReturn(Interface.Data.SubAgentServiceReturnResult.InvalidCredentials);
            }
            catch (Exception ex)
            {
                // If the exception comes after the disk read, the out token may already hold the
                // disk value even though Error is returned.
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_002", ex));
            }
        }

        /// <summary>
        /// No session check, so any caller can read the protocol version before logging in.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn GetProtocolVersion(out string version)
        {
            version = this.protocolVersion;
            return new Interface.Data.SubAgentServiceReturn(Interface.Data.SubAgentServiceReturnResult.Ok);
        }

        /// <summary>
        /// Also unauthenticated; it only returns the stored hardwareId field.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn GetHardwareId(out string id)
        {
            id = this.hardwareId;
            return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
        }

        #endregion

        #region Error report

        /// <summary>
        /// All four error-report methods act on providerFactory.ErrorReportProvider, so any state
        /// between them lives in that provider. The methods here do not log failures. They all
        /// share error code 013, which ExchangeItemLevelRestoreInitialize also uses, and denied
        /// calls all use code 162.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn GenerateErrorReport(string sessionToken, Contracts.Data.ErrorReport.ReportSettings reportSettings)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_162"));
                }

                // The settings object is passed through unchecked along with a fixed true flag.
                // The provider's own exceptions become Error 013.
                providerFactory.ErrorReportProvider.BuildReportSegment(reportSettings, true);

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_013", ex));
            }
        }

        public Interface.Data.SubAgentServiceReturn GetErrorReportStatus(string sessionToken, out Contracts.Data.ErrorReport.ReportDetails reportDetails)
        {
            // Filled with an empty object first, so a denied or failed call still returns an
            // instance.
            reportDetails = new Contracts.Data.ErrorReport.ReportDetails();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_162"));
                }

                var dataObject = providerFactory.ErrorReportProvider.ReportDetails;

                // The as cast gives null instead of throwing when the provider's value is null or
                // of another type, and the method still returns Ok in that case.
                reportDetails = dataObject as Contracts.Data.ErrorReport.ReportDetails;
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_013", ex));
            }
        }

        public Interface.Data.SubAgentServiceReturn GetNextErrorReportBytes(string sessionToken, out SegmentTransport segmentTransport)
        {
            // Set to an empty instance so the denied and error paths return a value.
            segmentTransport = new SegmentTransport();

            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_162"));
                }

                var dataObject = providerFactory.ErrorReportProvider.RetrieveSegmentBytes();

                // The cast through object compiles whatever RetrieveSegmentBytes is declared to
                // return. At run time a mismatched type throws InvalidCastException, which the
                // catch returns as Error 013.
                segmentTransport = (SegmentTransport)(object)dataObject;

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_013", ex));
            }
        }

        public Interface.Data.SubAgentServiceReturn AbortErrorReport(string sessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_162"));
                }

                // Needs the same valid session token as building the report.
                providerFactory.ErrorReportProvider.AbortErrorReport();

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_013", ex));
            }
        }
        #endregion

        #region ItemLevelRestore


        /// <summary>
        /// Disposes any provider left by an earlier Initialize, builds a new one for the fixed
        /// EXEPATH, then opens the given EDB path and backup location. The field is assigned before
        /// Initialize runs, so if Initialize throws, the new provider stays in place. If the
        /// constructor throws, the field still points to the old, disposed provider.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreInitialize(string sessionToken, string edbpath, BackupLocation backupLocation)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_096"));
                }

                if (ExchangeRestoreProvider != null)
                {
                    // Dispose comes before the replacement, so only one provider is held at a
                    // time.
                    ExchangeRestoreProvider.Dispose();
                }
                ExchangeRestoreProvider = new Providers.Exchange.ExchangeRestoreProvider(Providers.Exchange.ExchangeRestoreProvider.EXEPATH);

                ExchangeRestoreProvider.Initialize(edbpath, backupLocation);

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_013", ex));
            }
        }

        #region ExchangeItemLevelRestore

        /// <summary>
        /// startItem and count go to the provider unchanged, so any range checks happen there.
        /// exchangeSessionToken tells the provider which Exchange session the call belongs to. If
        /// no provider has been created, the null dereference is caught and returned as Error 014.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, int startItem, int count,
            out List<ExchangePreview> exchangePreviewList, Guid exchangeSessionToken)
        {
            // Starts as an empty list so that a denied or failed call returns no items instead of
            // null.
            exchangePreviewList = new List<ExchangePreview>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_097"));
                }

                exchangePreviewList = ExchangeRestoreProvider.RetrievePreviewItems(startItem, count, exchangeSessionToken);

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_014", ex));
            }
        }

        /// <summary>
        /// success turns true only after the provider call returns. A denied call or an exception
        /// leaves it false, and the return code gives the reason.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, string n,
            out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_098"));
                }

                // n is passed to the provider exactly as received.
                ExchangeRestoreProvider.RequestPreviewItems(n, exchangeSessionToken);

                success = true;

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_015", ex));
            }
        }

        /// <summary>
        /// Same pattern as the preview request: the provider call returns nothing, and success only
        /// means it did not throw.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, string nodeId,
            out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_099"));
                }

                ExchangeRestoreProvider.RequestTreeSubNodes(nodeId, exchangeSessionToken);

                success = true;
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_016", ex));

            }
        }
        /// <summary>
        /// Passes the caller's last acknowledgement to the provider, which reports a new one
        /// through newAcknowledgement. The client sends that value back on its next call.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, int max, long lastAcknowledgement,
            out long newAcknowledgement, out List<ExchangeTreeNode> exchangeTreeNodeList, Guid exchangeSessionToken)
        {
            exchangeTreeNodeList = new List<ExchangeTreeNode>();
            // An out parameter must be definitely assigned before it can be passed by ref, so this
            // zero is both the default result and the starting value the provider receives. If the
            // provider throws after updating it, the caller may get that partial value with the
            // Error result.
            newAcknowledgement = 0;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_100"));
                }

                // At most max nodes are asked for. The list the provider returns replaces the
                // empty default.
                exchangeTreeNodeList = ExchangeRestoreProvider.RetrieveTreeNodes(max, lastAcknowledgement, ref newAcknowledgement, exchangeSessionToken);


                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }

            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_017", ex));
            }
        }



        /// <summary>
        /// The path goes to the provider as given. success is true only if Extract returned without
        /// an exception.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, string path, out bool success, Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_101"));
                }

                ExchangeRestoreProvider.Extract(path, exchangeSessionToken);

                success = true;
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }

            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_018", ex));
            }
        }


        /// <summary>
        /// The item id e is passed through unchanged. On failure the caller still gets the empty
        /// ExchangeEmail created above.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, ExchangeItemID e,
            out ExchangeEmail exchangeEmail, Guid exchangeSessionToken)
        {
            exchangeEmail = new ExchangeEmail();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_102"));
                }

                exchangeEmail = ExchangeRestoreProvider.GetFullEmail(e, exchangeSessionToken);

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }

            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_019", ex));
            }
        }

        /// <summary>
        /// Returns the provider's progress object for the given Exchange session. A denied or
        /// failed call returns a freshly constructed progress object instead.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken,
            out ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken)
        {
            exchangeExtractionProgress = new ExchangeExtractionProgress();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_103"));
                }

                exchangeExtractionProgress = ExchangeRestoreProvider.GetExtractionProgress(exchangeSessionToken);

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }

            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_020", ex));
            }
        }


        /// <summary>
        /// success only means CancelExtraction returned without throwing, not that an extraction
        /// was running.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, out bool success,
            Guid exchangeSessionToken)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_104"));
                }

                ExchangeRestoreProvider.CancelExtraction(exchangeSessionToken);

                success = true;
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }

            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_021", ex));
            }
        }

        /// <summary>
        /// Unlike the other Exchange calls it has no success flag, so the returned result is the
        /// only sign of the outcome. The item list, null or empty included, goes to the provider
        /// unchanged.
        /// </summary>
        public Interface.Data.SubAgentServiceReturn ExchangeQueueExtractItems(string sessionToken, 
            List<ExchangeItemID> items, Guid exchangeSessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.AccessDenied, exception: new Exception("ALTERR_SUBAGENTSERVICE_105"));
                }

                // Denied calls use code 105 and failures use code 022. Every Exchange method has
                // its own pair of codes, 096 to 105 and 013 to 022.
                ExchangeRestoreProvider.QueueExtractItems(items, exchangeSessionToken);

                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Ok);
            }

            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Mappers.Response.Map(Interface.Data.SubAgentServiceReturnResult.Error, exception: new Exception("ALTERR_SUBAGENTSERVICE_022", ex));
            }
        }


        #endregion

        #endregion
    }
}
