using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Web;
using LANNOTO.GLOBALS.IBUProtocol;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Base.Container;
using Lannoto.Base.Security;
using Lannoto.Base.Utilities.Comparers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.ConsoleClient.Service;
using Lannoto.Contracts.Data.DriveManagement.Rest;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Jobs.Chart;
using Lannoto.Contracts.Data.Logging;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Network;
using Lannoto.Contracts.Data.Updates;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.SystemHelper;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Generated;
using Lannoto.UI.Service.Generated.Helpers;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Helpers.AgentLauncher;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.UI.Service.Models.Statistics;
using Newtonsoft.Json;

namespace Lannoto.UI.Service
{
    // From http://msdn.microsoft.com/en-us/library/aa702726.aspx:
    // This setting checks to see whether the service can accommodate a large graph of objects.
    // In particular, this checks the total object count of the whole graph. (Objects in this
    // context refer to both primitive types and full objects.) The graph is defined by the set
    // of objects reachable from an object that are traversed by the formatter for that object.
    // This means that all objects in all parameters are included, as well as other objects
    // that are reached by those objects. If the number of object instances in the graph
    // exceeds this setting on MaxObjectsInGraph, the operation that was served is failed
    // with an InvalidOperationException exception, and an "Object of type System.String was
    // deserialized using a data contract" error appears in the event log.
    // The count includes values of primitive types, such as integers. The default value is 65,536.
    //
    // 656360 is roughly ten times the default, large enough for the object graph.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 656360)]
    public partial class UserInterfaceService : IUserInterfaceService
    {
        private readonly IProviderFactory providerFactory;
        private readonly ILogProvider logProvider;
        private readonly IErrorReportProvider errorReportProvider;

        /// <summary>
        /// One proxy helper is shared by all calls. With ConcurrencyMode.Multiple, calls can use it
        /// at the same time from several threads.
        /// </summary>
        private readonly ProxyHelper<IAgentService> proxy = new ProxyHelper<IAgentService>(); 

        /// <summary>
        /// Both dependencies are required, and a null for either throws ArgumentNullException
        /// before any state is set. The error report provider is taken from the factory, so that
        /// factory must already expose it when the service is built.
        /// </summary>
        public UserInterfaceService(IProviderFactory providerFactory, ILogProvider logProvider)
        {
            if (providerFactory == null)
            {
                throw new ArgumentNullException("providerFactory");
            }

            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }

            this.providerFactory = providerFactory;
            this.logProvider = logProvider;

            // The file version is read from the executing assembly's file. It can differ from the
            // assembly version that the log label mentions.
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            
            logProvider.Trace("STARTUP: ", "***********************************************");
            logProvider.Trace("STARTUP: ", "");
            logProvider.Trace("STARTUP: ", "");
            logProvider.Trace("ASSEMBLY VERSION: ", version);
            logProvider.Trace("AGENT CLIENT PROTOCOL VERSION: ", AgentServiceConnectionDetails.AgentProtocolVersion);
            logProvider.Trace("STARTUP: ", "");
            logProvider.Trace("STARTUP: ", "");
            logProvider.Trace("STARTUP: ", "***********************************************");

            this.errorReportProvider = providerFactory.ErrorReportProvider;

            // These subscriptions are never removed in the code shown. They last as long as the
            // providers and this service, which WCF keeps as one instance.
            this.errorReportProvider.UploadProgressHandler += ErrorReportUploadProgress;
            this.errorReportProvider.UploadCompletedHandler += ErrorReportUploadCompleted;
            this.TransferCompletedHandler += ErrorReportTransferCompleted;
        }

        public SimpleResponse GetProductPrereq()
        {
            var resultData = new ProductPrereqBrief();

            try
            {
                resultData.ProductBrandManager = ProductBrandManagerMapper.Map(this.providerFactory.ProductBrandManager);
                // The product name is cached in a static for other helpers. It is refreshed on
                // every prerequisites call.
                Helpers.Utilities.ProductName = resultData.ProductBrandManager.ProductName;

                resultData.PathToLogs = this.providerFactory.ProfileFolderProvider.LogFolderParent;
                // The language falls back to "en" when the session has no language set.
                resultData.Language = Session.Instance.Language == null ? "en" : Session.Instance.Language.Code;
                
                var agentMachineName = "";
                var lannotoRmmAvailable = false;

                // A failure to reach the agent is only logged here. Remote management is then
                // reported as unavailable, and the rest of the prerequisites are still returned.
                try
                {
                    proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                    {
                        lannotoRmmAvailable = serviceProxy.GetLannotoRmmIsAvailable();
                    });
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }

                resultData.AgentMachineName = agentMachineName;

                // The flag is written to the shared brand manager as well as to the mapped copy.
                // Later calls to GetProductBrandManager therefore see the last value found here.
                providerFactory.ProductBrandManager.LannotoRmmAvailable = lannotoRmmAvailable;
                resultData.ProductBrandManager.LannotoRmmAvailable = lannotoRmmAvailable;

                try
                {
                    // With integrated Windows security, any stored domain, user name and password
                    // are cleared from the session before the saved connection is read.
                    if (Session.Instance.Connection.UseIntegratedWindowsSecurity)
                    {
                        // No need to keep these as the file might be outdated.
                        // In case these exist calling the agent service will fail.
                        Session.Instance.Connection.Domain = string.Empty;
                        Session.Instance.Connection.Username = string.Empty;
                        Session.Instance.Connection.Password = string.Empty;
                    }

                    // If the protected connection file cannot be read or unprotected, the
                    // exception is logged and Connection stays unset in the response.
                    var connection = this.providerFactory.FileProtector.UnprotectAndDeserialize<ConnectionBrief>(this.providerFactory.ProfileFolderProvider.ConsoleConnectionDetailsStoragePath);
                    resultData.Connection = connection;
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
            }

            // This method always reports success. When a step throws, the partly filled brief is
            // serialized as it stands, so callers must tolerate missing fields.
            return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(resultData));
        }

        public SimpleResponse GetProductBrandManager()
        {
            try
            {
                var resultData = ProductBrandManagerMapper.Map(this.providerFactory.ProductBrandManager);

                return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(resultData));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001");
            }
        }

        /// <summary>
        /// The result is returned to the console as a JSON string inside a SimpleResponse. It holds
        /// the version pair, whether an update is needed, and the download link.
        /// </summary>
        public SimpleResponse CheckForUpdates()
        {
            try
            {
                var checkForFutureResult = new AgentServiceReturn();
                var waitSevenDaysResult = new AgentServiceReturn();
                var checkForUpdateResult = new AgentServiceReturn();
                var checkForFutureState = false;
                var waitSevenDaysState = false;
                var checkForUpdateDetails = new CheckForUpdateDetails();

                // All three agent calls share one connection and run in this order. Both stored
                // settings are read before UpdateCheck runs, and UpdateCheck is passed the same two
                // values. The results are copied out of the callback, so they are checked only
                // after the connection call returns.
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    checkForFutureResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken,
                        "ProductUpdate_CheckForFuture", ref checkForFutureState);

                    waitSevenDaysResult = serviceProxy.ConfigGetGlobalState(Session.Instance.SessionToken,
                        "ProductUpdate_WaitSevenDays", ref waitSevenDaysState);

                    checkForUpdateResult = serviceProxy.UpdateCheck(Session.Instance.SessionToken,
                        checkForFutureState, waitSevenDaysState, false, out checkForUpdateDetails);
                }, null);

                // An update result is built only when both settings writes and the update check
                // report OK. If any one of them fails, the generic failure code is returned with
                // no detail about which call failed.
                if (checkForFutureResult.ReturnResult == AgentServiceReturnResult.OK
                    && waitSevenDaysResult.ReturnResult == AgentServiceReturnResult.OK
                    && checkForUpdateResult.ReturnResult == AgentServiceReturnResult.OK)
                {
                    var requiresUpdate = false;
                    // The installed version comes from the session, and the candidate comes from
                    // the agent's update details. Both are passed as they are to the comparer.
                    var currentVersion = Session.Instance.ProductVersion;
                    var versionCandidate = checkForUpdateDetails.LatestVersion;

                    // Check existing client version against available version candidate
                    var compareClientVersions = VersionComparing.CompareTwoClientVersions(currentVersion, versionCandidate);

                    // If existing client version is smaller than the available version, client should update.
                    if (compareClientVersions == 1)
                    {
                        requiresUpdate = true;
                    }

                    // A comparer result of -2 ends the check with the generic failure code. A
                    // result of 1 is the only value that marks an update as required. Any other
                    // value leaves RequiresUpdate false.
                    if (compareClientVersions == -2)
                    {
                        return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001");
                    }

                    var updateGlobalsBrief = new UpdateGlobalsBrief
                    {
                        CheckForFuture = checkForFutureState,
                        WaitSevenDays = waitSevenDaysState
                    };

                    var checkForUpdatesBrief = new CheckForUpdatesBrief
                    {
                        UpdateGlobals = updateGlobalsBrief,
                        CurrentVersion = currentVersion,
                        VersionCandidate = versionCandidate,
                        RequiresUpdate = requiresUpdate,
                        DownloadLink = checkForUpdateDetails.DownloadLink
                    };

                    return ResponseMapper.MapSuccess(JsonConvert.SerializeObject(checkForUpdatesBrief));
                }

                // Reached when any of the three agent calls returned something other than OK.
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001");
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001");
            }
        }

        /// <summary>
        /// This method stores the user's two update-check preferences through the agent. It
        /// succeeds only when both writes return OK.
        /// </summary>
        public SimpleResponse SetUpdateGlobals(UpdateGlobalsBrief updateGlobalsBrief)
        {
            try
            {
                var checkForFutureResult = new AgentServiceReturn();
                var waitSevenDaysResult = new AgentServiceReturn();

                // Both preferences are written over one connection, CheckForFuture first. There is
                // no rollback, so a failure on the second write leaves the first one stored. The
                // restartRequired output is ignored.
                this.proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, serviceProxy =>
                {
                    bool restartRequired;

                    checkForFutureResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken,
                        "ProductUpdate_CheckForFuture", updateGlobalsBrief.CheckForFuture, out restartRequired);

                    waitSevenDaysResult = serviceProxy.ConfigSetGlobalState(Session.Instance.SessionToken,
                        "ProductUpdate_WaitSevenDays", updateGlobalsBrief.WaitSevenDays, out restartRequired);
                }, null);

                if (checkForFutureResult.ReturnResult == AgentServiceReturnResult.OK
                    && waitSevenDaysResult.ReturnResult == AgentServiceReturnResult.OK)
                {
                    return ResponseMapper.MapSuccess(string.Empty);
                }

                // When both writes fail, the CheckForFuture result is reported, because it is
                // tested first. The WaitSevenDays result is reported only when CheckForFuture
                // succeeded.
                return checkForFutureResult.ReturnResult != AgentServiceReturnResult.OK
                    ? ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", checkForFutureResult.ReturnResult)
                    : ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001", waitSevenDaysResult.ReturnResult);
            }
            catch (Exception ex)
            {
                // Exceptions, including connection failures, are logged and reported with the
                // generic code, without an agent return result.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_001");
            }
        }
    }
}
