/*
 * Partial AgentService implementation that answers per-host questions (external identifiers,
 * stored operating system type, Windows 10, Azure Stack HCI, a VMware version check) and starts
 * backup agent or Proxmox plugin installs. Host questions are dispatched on HostType to a Hyper-V,
 * VMware or Proxmox provider. Install and uninstall calls only start the work and return Success
 * once it has started. The outcome arrives later through BackupAgentInstallCompleted,
 * BackupAgentUninstallCompleted and BackupAgentProgressChanged. Those handlers relay it to the MSP
 * portal when the callback token names an active instruction, queue it for the Management Console,
 * and after a successful install refresh the host's stored accessibility status and version.
 */
using Lannoto.Base.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Constants;
using Lannoto.Contracts.Data.Callbacks;
using Lannoto.Contracts.Data.Charts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.DataVerification;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Installers;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Data.Vmware;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Security;
using Lannoto.Contracts.Mappers.Service;
using Lannoto.Providers.MspClient;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Providers.Proxmox;
using Lannoto.Providers.Proxmox.Installers;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Interface;
using Lannoto.Vmb.SharedContracts.Data.Config;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.InstructionResponses;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using WelleRix.Contracts.Dto.AgentApi.Connector;
using Lannoto.Common.Utils;
using Lannoto.Providers.ProfileMigration;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using NetworkCredential = Lannoto.Vmb.SharedContracts.Data.Config.NetworkCredential;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using HostAccessibilityStatus = Lannoto.Vmb.SharedContracts.Data.Config.HostAccessibilityStatus;

namespace Lannoto.Services.Agent.Worker.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// The result travels in the out parameter, and the ServiceReturn carries only Success or
        /// Error. Both Hyper-V host types share the remote Hyper-V provider, while Proxmox hosts
        /// are queried directly over SSH. Any other HostType throws ArgumentOutOfRangeException,
        /// which the catch below turns into Error.
        /// </summary>
        public ServiceReturn GetHostExternalIdentifier(HostBase host, out HostExternalIdentifier hostExternalIdentifier)
        {
            // Assigned before the try so the out parameter has a defined value (null) on every
            // error path.
            hostExternalIdentifier = null;

            try
            {
                switch (host.HostType)
                {
                    case HostType.HyperV2008:
                    case HostType.HyperV2012Or2012R2:
                        logProvider.Trace(
                            MethodInfo.GetCurrentMethod().Name,
                            $"Attempting to retrieve external host identifiers for HYPER-V host {host.HostName}");

                        hostExternalIdentifier =
                            providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider)
                                .GetHostExternalIdentifier(host);

                        logProvider.Trace(
                            MethodInfo.GetCurrentMethod().Name,
                            $"External host identifiers for host {host.HostName} are {JsonConvert.SerializeObject(hostExternalIdentifier)}");
                        break;
                    case HostType.Vmware:
                        logProvider.Trace(
                            MethodInfo.GetCurrentMethod().Name,
                            $"Attempting to retrieve external host identifiers for VMWARE host {host.HostName}");

                        hostExternalIdentifier =
                            providerFactory.GetVmwareHostEnvironmentProvider(logProvider)
                                .GetHostExternalIdentifier(host);

                        logProvider.Trace(
                            MethodInfo.GetCurrentMethod().Name,
                            $"External host identifiers for host {host.HostName} are {JsonConvert.SerializeObject(hostExternalIdentifier)}");
                        break;
                    case HostType.Proxmox:
                        logProvider.Trace(
                            MethodInfo.GetCurrentMethod().Name,
                            $"Attempting to retrieve external host identifiers for PROXMOX host {host.HostName}");

                        // The cast assumes Proxmox hosts store a UserAccountCredential. Any other
                        // credential type throws InvalidCastException, which ends up as an Error
                        // return.
                        var proxmoxCredential = (UserAccountCredential)host.Credentials;
                        // Connects with SSH password authentication to the host address on its
                        // first configured port, which is the default value when HostPorts is
                        // empty. The using block disposes the connection as soon as the single
                        // identifier query returns.
                        using (var eo = new EnvironmentOpera(new Renci.SshNet.PasswordConnectionInfo(host.HostAddress, host.HostPorts.FirstOrDefault(), proxmoxCredential.Username, proxmoxCredential.Password), OperaHelper.ProxmoxOptions, null))
                        {
                            hostExternalIdentifier = eo.GetHostExternalIdentifier(host);
                        }

                        logProvider.Trace(
                            MethodInfo.GetCurrentMethod().Name,
                            $"External host identifiers for host {host.HostName} are {JsonConvert.SerializeObject(hostExternalIdentifier)}");
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("hostType");
                }

                // Success carries no payload, because the identifier is handed back only through
                // the out parameter.
                return
                    Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Every failure, including an unsupported host type, is wrapped under the same
                // error code with the original exception kept as the inner exception.
                return Lannoto.Contracts.Mappers.Service.Response.Map(
                    ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_545", ex));
            }
        }

        /// <summary>
        /// Reads the stored operating system type of one host. A bad session token gives
        /// InvalidSessionToken. An unknown host id or any exception gives Error with no payload, so
        /// callers cannot tell those two apart.
        /// </summary>
        public ServiceReturn<HostOperatingSystemType> GetHostOperatingSystemType(string sessionToken, string hostId)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return
                        Lannoto.Contracts.Mappers.Service.Response.Map<HostOperatingSystemType>(
                            ServiceReturnResult.InvalidSessionToken,
                            new Exception("ALTERR_AGENTSERVICE_441"));
                }

                Host host;

                // The unit of work is disposed right after the single lookup, so the null check
                // and mapping below run without an open config session.
                using (var configUow = providerFactory.Config.GetConfigUow())
                {
                    host = configUow.Hosts.GetHostDetailsOnly(hostId);
                }

                // An unknown hostId yields a null host. That case returns the same payload-free
                // Error as the exception path.
                if (host == null)
                {
                    return new ServiceReturn<HostOperatingSystemType>(ServiceReturnResult.Error, null);
                }

                return Lannoto.Contracts.Mappers.Service.Response.MapSuccess(host.HostOperatingSystemType);
            }
            catch (Exception e)
            {
                // The exception is only traced, not rethrown, so control falls through to the
                // generic Error return below.
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "GetHostOperatingSystemType failed: ", e);
            }

            return
                new ServiceReturn<HostOperatingSystemType>(ServiceReturnResult.Error, null);
        }

        /// <summary>
        /// The boolean answer is the third argument of ServiceReturn. The override-file check runs
        /// before any host type is examined, so an override file makes every host type report
        /// false, including types that would otherwise throw. Without the file, HyperV2008 and
        /// Vmware always answer false, and only HyperV2012Or2012R2 asks the remote host. Proxmox
        /// and other types reach the default branch and come back as Error.
        /// </summary>
        public ServiceReturn IsWindows10(
            HostType hostType,
            string hostAddress,
            string username,
            string password)
        {
            try
            {
                // Only the presence of the override file matters, and its content is never read.
                // The path is the override folder's parent combined with the operating system
                // override file name.
                if (FileOp.Exists(Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.OperatingSystemOverride)))
                {
                    Tracer.Info("Found OS Ovveride File so ignoring Windows 10 check", this);
                    return new ServiceReturn(ServiceReturnResult.Success, null, false);
                }

                switch (hostType)
                {
                    case HostType.HyperV2008:
                        return new ServiceReturn(ServiceReturnResult.Success, null, false);
                    case HostType.HyperV2012Or2012R2:
                        return new ServiceReturn(ServiceReturnResult.Success,
                            null,
                            providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider)
                                .IsWindows10(
                                    hostAddress,
                                    username,
                                    password));
                    case HostType.Vmware:
                        return new ServiceReturn(ServiceReturnResult.Success, null, false);
                    default:
                        // The exception is caught below and reported as Error with code
                        // ALTERR_AGENTSERVICE_118.
                        throw new ArgumentOutOfRangeException(nameof(hostType));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);

                return Lannoto.Contracts.Mappers.Service.Response.Map(
                    ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_118", ex));
            }
        }

        /// <summary>
        /// False has two meanings: the host is not Azure Stack HCI, or the check failed, because
        /// every exception is traced and swallowed as false.
        /// </summary>
        public bool IsAzureStackHci(HostBase host)
        {
            try
            {
                // The local host is checked first, whatever its HostType, through the local
                // Hyper-V provider.
                if (host.IsLocalHost())
                {
                    return providerFactory.GetHyperVLocalHostEnvironmentProvider()
                        .IsAzureStackHci(null, false);
                }

                // Remote VMware hosts are answered without any remote call.
                if (host.HostType == HostType.Vmware)
                {
                    return false;
                }

                // Every remaining remote host type, Proxmox included, is sent to the remote
                // Hyper-V provider.
                return providerFactory.GetHyperVRemoteEnvironmentProvider(logProvider).IsAzureStackHci(host, false);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Sets showVmWareIssue when at least one configured VMware host reports a version starting
        /// with "8.0.2". For example, "8.0.2.1000" sets the flag, while "8.0.1" or "7.0.3" do not.
        /// Once set, the flag stays true for the rest of the loop.
        /// </summary>
        public ServiceReturn CheckVmWareIssue(out bool showVmWareIssue)
        {
            showVmWareIssue = false;
            try
            {
                IEnumerable<HostBase> hosts;
                using (var configUow = providerFactory.Config.GetConfigUow())
                {
                    // Only hosts of type Vmware are loaded. When there are none, the loop is
                    // skipped and the result is Success with the flag false.
                    hosts = configUow.Hosts.GetHostDetailsOnly(HostType.Vmware);
                }

                foreach (var host in hosts)
                {
                    // The per-host try makes one unreachable host, or a null Item3 from
                    // GetOsVersion, skip only that host instead of ending the scan.
                    try
                    {
                        if (providerFactory.GetVmwareHostEnvironmentProvider(logProvider)
                            .GetOsVersion(host)
                            .Item3.StartsWith("8.0.2"))
                        {
                            showVmWareIssue = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name,
                            $"Error Checking Host Id: {host.ID} OS version",
                            ex);
                    }
                }

                // Success is returned even when every host check failed, so a false flag can also
                // mean no version could be read.
                return new ServiceReturn(ServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, ex);

                return Lannoto.Contracts.Mappers.Service.Response.Map(
                    ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_118", ex));
            }
        }

        /// <summary>
        /// Reads the SBL installation store id from config and starts the Proxmox plugin install
        /// without awaiting it, then returns Success at once. The real outcome is delivered by the
        /// two callbacks, which feed BackupAgentInstallCompleted just as a backup agent install
        /// would. The catch covers only failures while reading the store id or starting the
        /// install. Unlike the other methods here, it returns the raw exception without an error
        /// code.
        /// </summary>
        public ServiceReturn InstallHypervisorAgent(HostBase host)
        {
            // The using declaration keeps the trace scope open until the method returns, which
            // covers the synchronous start but not the callbacks that fire later.
            using var traceScope = TraceManager.StartDeclassifiedTraceScope(Tracer);

            try
            {
                Guid store;
                using (var configUow = providerFactory.Config.GetConfigUow(false))
                {
                    store = SblCommonHelper.GetSblInstallationStoreId(configUow);
                }

                ProxmoxPluginInstallerAdapter.InstallPluginAsync(
                    host,
                    store,
                    () =>
                    {
                        // Success callback: reports outcome true with no error for this host's
                        // address and id.
                        BackupAgentInstallCompleted(
                            null,
                            new InstallCompletedEventArgs(
                                host.HostAddress, 
                                true,
                                null,
                                string.Empty,
                                host.ID));
                    },
                    ex =>
                    {
                        // Failure callback: turns the exception into an ErrorMessage stamped with
                        // the current UTC time so the completion handler can report it as a failed
                        // install.
                        var errorMessage = new ErrorMessage();
                        errorMessage.BuildFromException(DateTime.UtcNow, ex, "");

                        BackupAgentInstallCompleted(
                            null,
                            new InstallCompletedEventArgs(
                                host.HostAddress, 
                                false,
                                errorMessage,
                                string.Empty,
                                host.ID));
                    });

                return
                    Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);

            }
            catch (Exception ex)
            {
                Tracer.Error("Proxmox plugin install invocation failed", ex, this);

                return Lannoto.Contracts.Mappers.Service.Response.Map(
                    ServiceReturnResult.Error,
                    ex);
            }
        }

        /// <summary>
        /// Hands the install to the installer provider, which fills cancelled and cancelledReason.
        /// The method returns Success even when cancelled is set, so callers must check the out
        /// values. A second, best-effort block then marks the host InstallInProgress, stores the
        /// supplied credentials and pushes the infrastructure to the portal. Failures in that block
        /// are only traced and do not change the Success result.
        /// </summary>
        public ServiceReturn InstallBackupAgent(
            string node,
            string domain,
            string userName,
            string password,
            out bool cancelled,
            string callbackToken,
            string hostId,
            out OperationCancelledReason cancelledReason)
        {
            // Defaults so both out parameters hold defined values if the provider throws before
            // assigning them.
            cancelled = false;
            cancelledReason = OperationCancelledReason.None;

            try
            {
                    providerFactory.BackupAgentInstallerProvider.InstallBackupAgentAsync(
                        node,
                        domain,
                        userName,
                        password,
                        callbackToken,
                        hostId,
                        out cancelled,
                        out cancelledReason);
                
                try
                {
                    // Without a hostId, the status update and credential storage are skipped, but
                    // the infrastructure push below still runs.
                    if (!string.IsNullOrEmpty(hostId))
                    {
                        HostBase host;
                        using (var db = providerFactory.Config.GetConfigUow(false))
                        {
                            // An unknown hostId makes host null, and the next line then throws
                            // NullReferenceException. The inner catch absorbs it, which also skips
                            // the infrastructure push for this call.
                            host = db.Hosts.GetBase(hostId);
                            // The new status is set on the loaded object and then written through
                            // SetAccessibilityStatus. SaveChanges commits it before the session is
                            // disposed.
                            host.HostAccessibiltyStatus = HostAccessibilityStatus.InstallInProgress;
                            db.Hosts.SetAccessibilityStatus(host.ID, host.HostAccessibiltyStatus);
                            db.SaveChanges();
                        }

                        //To avoid trouble with passwords during MappingHost nedded for serialization when we aren't connected to the BackupServer, we've got to convert the Host class to a HostDei class
                        var hostDei = Lannoto.Contracts.Mappers.Host.HostMapper.ToHostDei(host);
                        // The credentials passed to this call overwrite whatever the mapped host
                        // carried, so the stored copy matches what the installer was given.
                        hostDei.Username = userName;
                        hostDei.Password = password;
                        hostDei.Domain = domain;
                        providerFactory.BackupAgentInstallerProvider.SerializeAndProtectHostCredentials(
                            new List<HostDei> { hostDei }, null); 
                    }
                    // Runs after the status update, so the pushed infrastructure already shows the
                    // host as InstallInProgress when hostId was valid.
                    providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to update Host to InstallInProgress", ex);
                }

                return
                    Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Lannoto.Contracts.Mappers.Service.Response.Map(
                    ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_125", e));
            }
        }

        /// <summary>
        /// Starts the uninstall in the same way as InstallBackupAgent, but changes no host status
        /// and stores no credentials. Success only means the uninstall was started, and
        /// cancellation is reported through the out values.
        /// </summary>
        public ServiceReturn UninstallBackupAgent(
            string node,
            string domain,
            string userName,
            string password,
            out bool cancelled,
            string callbackToken,
            string hostId,
            out OperationCancelledReason cancelledReason)
        {
            // Defaults so both out parameters are defined even if the provider throws.
            cancelled = false;
            cancelledReason = OperationCancelledReason.None;

            try
            {
                providerFactory.BackupAgentInstallerProvider.UninstallBackupAgentAsync(
                    node,
                    domain,
                    userName,
                    password,
                    callbackToken,
                    hostId,
                    out cancelled,
                    out cancelledReason);

                return Lannoto.Contracts.Mappers.Service.Response.Map(ServiceReturnResult.Success);
            }
            catch (Exception e)
            {
                return Lannoto.Contracts.Mappers.Service.Response.Map(
                    ServiceReturnResult.Error,
                    new Exception("ALTERR_AGENTSERVICE_126", e));
            }
        }

        /// <summary>
        /// Three independent try blocks run in order: the MSP portal instruction response, the
        /// Management Console callback queue, then the host connection refresh. Each block only
        /// traces its own failure, so an exception in one step never stops the later steps.
        /// </summary>
        private void BackupAgentInstallCompleted(object sender, InstallCompletedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(e.CallbackToken))
                {
                    // The callback token has the form "instructionToken|agentId". For example,
                    // "abc|42" gives the instruction "abc" and the agent "42". A token without "|"
                    // splits into a single element, so nothing is sent to the portal, and any
                    // parts after the second are ignored.
                    var callbackTokens = e.CallbackToken.Split(new[] { "|" }, StringSplitOptions.None);
                    if (callbackTokens.Length > 1)
                    {
                        var instructionToken = callbackTokens[0];
                        var agentId = callbackTokens[1];

                        var activeResponse = providerFactory.MspProvider.GetActiveInstructionResponse(instructionToken);
                        // Nothing is sent when the portal provider holds no active response for
                        // this instruction token.
                        if (activeResponse != null)
                        {
                            // The timestamp of the active response is refreshed before the result
                            // is sent.
                            providerFactory.MspProvider.UpdateActiveInstructionResponseTimestamp(instructionToken);
                            var response = new HostAgentUpgradeResponse();
                            // Successful needs both Outcome true and no Error. A true Outcome that
                            // still carries an Error reports Failed together with the mapped
                            // error.
                            response.Results.Add(agentId, new HostAgentUpgradeBrief()
                            {
                                Status = e.Outcome && e.Error == null ? HostAgentUpgradeStatus.Successful : HostAgentUpgradeStatus.Failed,
                                Error = e.Outcome && e.Error == null ? null : Lannoto.Contracts.Mappers.Errors.CmcErrorNotificationMapper.Map(e.Error, Utilities.ProductName),
                            });


                            // ResponseResult is always Success here. Success or failure of the
                            // install travels inside the payload, a JSON list holding one response
                            // keyed by agent id.
                            providerFactory.MspProvider.PortalSendInstructionResponse(new InstructionResponse()
                            {
                                TargetClientId = activeResponse.TargetClientId,
                                TargetClientType = activeResponse.TargetClientType,
                                RespondToInstructionId = activeResponse.RespondToInstructionId,
                                RespondToInstructionType = activeResponse.RespondToInstructionType,
                                ResponseResult = ResponseResult.Success,
                                Payload = JsonConvert.SerializeObject(new List<HostAgentUpgradeResponse>() { response })
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send completed to the MSP Portal", ex);
            }

            try
            {
                InstallCompletedSerializable InstallCompletedMessage = new InstallCompletedSerializable(e.Node, e.Outcome, e.CallbackToken, e.HostId, e.Error);
                // A false return means the argument was not queued. This is traced but not
                // retried.
                if (!providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.AgentInstalledCallback, new List<InstallCompletedSerializable> { InstallCompletedMessage }), true))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send install completed to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send install completed to the Management Console", ex);
            }

            //Test the Host Conncetion
            try
            {
                // The host is refreshed only after a successful install that names a host id.
                if (!string.IsNullOrEmpty(e.HostId) && e.Outcome)
                {
                    HostBase host;
                    using (var db = providerFactory.Config.GetConfigUow())
                    {
                        // The host is loaded in a short session that is closed before the slower
                        // network calls below.
                        host = db.Hosts.GetBase(e.HostId);
                    }

                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Running AuthenticateAndSaveBackupAgentToken");
                    // When the completion event carries a username, it replaces the stored
                    // credentials for the token and connection calls, with the password converted
                    // from its SecureString. NetworkCredential here is the aliased config type,
                    // not System.Net's. Otherwise the host's stored credentials are used.
                    if (!string.IsNullOrWhiteSpace(e.Username))
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Response Username not null");
                        host.Credentials = new NetworkCredential(String.Empty, e.Username, SecureStringHelper.ToUnsecureString(e.Password), e.Domain);
                    }
                    // Authenticates and saves the backup agent token before the connection test,
                    // so the test runs after the token step.
                    AuthenticateAndSaveBackupAgentToken(host);

                    var hostConnectionResponse = providerFactory.WindowsConnectionProvider.TestMachineConnectionStatus(host);
                    // The failed-connection reason is first mapped to the Vmb enum and then to an
                    // accessibility status. That status and the reported version are committed
                    // together in one SaveChanges.
                    var connectionResult = Host.MapFailedHostConnectionReasonToAccessibilityStatus(Lannoto.Services.Agent.Worker.Mappers.FailedHostConnectionReasonMapper.ToVmb(hostConnectionResponse.FailedHostConnectionReason));

                    using (var db = providerFactory.Config.GetConfigUow(false))
                    {
                        db.Hosts.SetAccessibilityStatus(host.ID, connectionResult);
                        db.Hosts.SetVersion(host.ID, hostConnectionResponse.Version);

                        db.SaveChanges();
                    }
                }

                // On success the infrastructure is pushed whether or not a host id was given. A
                // failed install is only traced.
                if (e.Outcome)
                {
                    providerFactory.MspProvider.SafePortalSendInfrastructureAsync(false);
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to install Backup Agent");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to update Host Status after installation is ready", ex);
            }
        }

        /// <summary>
        /// Only queues the uninstall result for the Management Console. No portal response is sent
        /// and no host status is changed, and a queue failure is just traced.
        /// </summary>
        private void BackupAgentUninstallCompleted(object sender, InstallCompletedEventArgs e)
        {
            try
            {
                InstallCompletedSerializable InstallCompletedMessage = new InstallCompletedSerializable(e.Node, e.Outcome, e.CallbackToken, e.HostId, e.Error);
                if (!providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.AgentUninstalledCallback, new List<InstallCompletedSerializable> { InstallCompletedMessage }), true))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send uninstall completed to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send uninstall completed to the Management Console", ex);
            }
        }

        /// <summary>
        /// Uses the same "instructionToken|agentId" parsing as BackupAgentInstallCompleted, but
        /// reports InProgress with the current activity as its label. It then queues the activity,
        /// percentage and node for the Management Console. The two steps are in separate try
        /// blocks, so a portal failure does not stop the console update.
        /// </summary>
        private void BackupAgentProgressChanged(object sender, InstallProgressChangedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrEmpty(e.CallbackToken))
                {
                    var callbackTokens = e.CallbackToken.Split(new[] { "|" }, StringSplitOptions.None);
                    if (callbackTokens.Length > 1)
                    {
                        var instructionToken = callbackTokens[0];
                        var agentId = callbackTokens[1];

                        var activeResponse = providerFactory.MspProvider.GetActiveInstructionResponse(instructionToken);
                        if (activeResponse != null)
                        {
                            providerFactory.MspProvider.UpdateActiveInstructionResponseTimestamp(instructionToken);
                            var response = new HostAgentUpgradeResponse();
                            response.Results.Add(agentId, new HostAgentUpgradeBrief()
                            {
                                Status = HostAgentUpgradeStatus.InProgress,
                                StatusLabel = e.Activity,
                            });

                            providerFactory.MspProvider.PortalSendInstructionResponse(new InstructionResponse()
                            {
                                TargetClientId = activeResponse.TargetClientId,
                                TargetClientType = activeResponse.TargetClientType,
                                RespondToInstructionId = activeResponse.RespondToInstructionId,
                                RespondToInstructionType = activeResponse.RespondToInstructionType,
                                ResponseResult = ResponseResult.Success,
                                Payload = JsonConvert.SerializeObject(new List<HostAgentUpgradeResponse>() { response })
                            });
                        }
                        
                    }
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send progress to the MSP Portal", ex);
            }

            // Send result to MC
            try
            {
                // HostAddress is filled from the event's Node, so the console matches progress by
                // node address rather than by host id.
                InstallProgressSerializable InstallProgressMessage = new InstallProgressSerializable() { Activity = e.Activity, ProgressPercentage = e.ProgressPercentage, HostAddress = e.Node };
                if (!providerFactory.CallbackProvider.AddArgumentToCallbackQueue(new CallbackArgument(CallbackArgumentType.AgentInstallProgressChangedCallback, new List<InstallProgressSerializable> { InstallProgressMessage }), true))
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send progress to the Management Console.  Could be that no console is connected, or that the Callback Queue is full");
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), $"Failed to send progress to the Management Console", ex);
            }
        }
    }
}
