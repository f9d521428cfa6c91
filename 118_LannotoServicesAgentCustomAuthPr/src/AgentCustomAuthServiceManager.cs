/*
 * Hosts an IAgentCustomAuthService instance as a net.tcp WCF service and shuts it down again.
 * BuildService builds the host, binding, throttling and credentials and then opens the host; under
 * Mono it drops security and listens on loopback only. Failures in BuildService are traced rather
 * than thrown, leaving a closed or aborted host. UnloadService first asks the service to clean up
 * its config backup and then closes the host, so it can be called even when hosting failed or
 * never ran.
 */
using System;
using System.IdentityModel.Selectors;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.CustomAuth.Interface;

namespace Lannoto.Services.Agent.CustomAuth.Proxy
{
    public class AgentCustomAuthServiceManager : IServiceManager
    {
        // Mono's WCF has no reliable session and no message security on net.tcp, so it cannot carry
        // the user name to the validator: there the service runs the same contract without
        // security, as the client does (AgentCustomAuthClientManager), listening on the loopback
        // address only.
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Set by BuildService and read by UnloadService; it stays null until BuildService has
        /// constructed the host.
        /// </summary>
        private ServiceHost serviceHost;
        private readonly IAgentCustomAuthService agentCustomAuthService;
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        /// <summary>
        /// This endpoint address is added relative to the base address, which is built from the
        /// listener address and port below.
        /// </summary>
        private readonly string serviceAddress;
        private readonly string seviceListenerAddress;
        private readonly string serviceListenerPort;

        /// <summary>
        /// Every argument must be non-null. This class logs without null checks, so the log
        /// provider is required too.
        /// </summary>
        public AgentCustomAuthServiceManager(IAgentCustomAuthService agentCustomAuthService, ILogProvider logProvider, IProfileFolderProvider profileFolderProvider, IServiceCredentialManagement serviceCredentialManagement, string serviceAddress, string seviceListenerAddress, string serviceListenerPort)
        {
            if (agentCustomAuthService == null)
            {
                throw new ArgumentNullException("agentCustomAuthService");
            }
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }
            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException("profileFolderProvider");
            }
            if (serviceCredentialManagement == null)
            {
                throw new ArgumentNullException("serviceCredentialManagement");
            }
            if (serviceAddress == null)
            {
                throw new ArgumentNullException("serviceAddress");
            }
            if (seviceListenerAddress == null)
            {
                throw new ArgumentNullException("seviceListenerAddress");
            }
            if (serviceListenerPort == null)
            {
                throw new ArgumentNullException("serviceListenerPort");
            }
            this.agentCustomAuthService = agentCustomAuthService;
            this.logProvider = logProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.serviceCredentialManagement = serviceCredentialManagement;
            this.serviceAddress = serviceAddress;
            this.seviceListenerAddress = seviceListenerAddress;
            this.serviceListenerPort = serviceListenerPort;
        }

        /// <summary>
        /// Returns normally even when hosting fails, because the outer catch traces the exception.
        /// Callers can learn of success only from the trace or from the host state.
        /// </summary>
        public void BuildService()
        {
            bool opened = false;
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "Attempting to Host WCF Service");
                try
                {
                    // Passing an object hosts that single instance for every call, which WCF
                    // requires the service type to allow. The base address joins net.tcp, the
                    // listener address (loopback under Mono) and the port string as is; for
                    // example, port "8000" ends the URI in ":8000".
                    serviceHost = new ServiceHost(agentCustomAuthService, new Uri[1]
                    {
                        new Uri("net.tcp://" + (OnMono ? "127.0.0.1" : seviceListenerAddress) + ":" + serviceListenerPort)
                    });
                }
                catch (Exception exception)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), exception);
                    throw;
                }

                // The user-name credential only matters in TransportWithMessageCredential mode and
                // has no effect with Mode None under Mono. Messages may be up to 20971520 bytes
                // (20 × 1024 × 1024), arrays up to 2097152 elements, and the receive timeout is 60
                // minutes.
                var binding = new NetTcpBinding
                {
                    Security = 
                    {
                        Mode = OnMono ? SecurityMode.None : SecurityMode.TransportWithMessageCredential,
                        Message = 
                        {
                            ClientCredentialType = MessageCredentialType.UserName
                        }
                    },
                    MaxReceivedMessageSize = 20971520L,
                    ReaderQuotas = 
                    {
                        MaxStringContentLength = int.MaxValue,
                        MaxArrayLength = 2097152
                    },
                    ReceiveTimeout = TimeSpan.FromMinutes(60)
                };

                // Set only off Mono, matching the comment on OnMono about reliable sessions.
                if (!OnMono) binding.ReliableSession.InactivityTimeout = TimeSpan.FromMinutes(60);

                try
                {
                    // The endpoint address string is resolved against the base address, so a
                    // relative value extends the net.tcp URI.
                    serviceHost.AddServiceEndpoint(typeof(IAgentCustomAuthService), binding, serviceAddress);

                    // Setting all three limits to int.MaxValue lifts WCF's default caps on
                    // concurrent sessions, instances and calls.
                    var behaviour = new ServiceThrottlingBehavior
                    {
                        MaxConcurrentSessions = int.MaxValue,
                        MaxConcurrentInstances = int.MaxValue,
                        MaxConcurrentCalls = int.MaxValue
                    };

                    serviceHost.Description.Behaviors.Add(behaviour);
                    // Every incoming user name and password is checked by
                    // AgentCustomAuthUserNamePasswordValidator, which is given the same credential
                    // store, profile folder provider and logger.
                    serviceHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
                    serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator = new AgentCustomAuthUserNamePasswordValidator(serviceCredentialManagement, profileFolderProvider, logProvider);
                    // The host presents a server certificate from CertificateGenerator for the
                    // BackupAgent name. Message-credential security over the transport uses it to
                    // protect the user name.
                    serviceHost.Credentials.ServiceCertificate.Certificate = Lannoto.Base.Security.CertificateGenerator.GetCertificate(Lannoto.Base.Security.CertificateGenerator.Names.BackupAgent, isServerCertificate: true);
                    serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
                    serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;

                    // opened is set only after Open returns, so the finally block aborts the host
                    // for any exception raised from endpoint setup onward.
                    serviceHost.Open();
                    opened = true;
                }
                catch (Exception exception)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), exception);
                }
                finally
                {
                    if (!opened)
                    {
                        serviceHost.Abort();
                    }
                }
                // After an abort the host is no longer Opened, so this check sends every failed
                // open to the failure path. Success returns early after logging the first base
                // address.
                if (serviceHost.State == CommunicationState.Opened)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "WCF Service Host Successful - CommunicationState Opened");
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), string.Format("Lannoto Backup Agent - Listening on: {0}", serviceHost.BaseAddresses[0]));
                    return;
                }
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "WCF Service Host Failed");
                bool closed = false;
                try
                {
                    // Close is tried first, and Abort is the fallback when Close throws.
                    serviceHost.Close();
                    closed = true;
                }
                catch (Exception exception)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), exception);
                }
                finally
                {
                    if (!closed)
                    {
                        serviceHost.Abort();
                    }
                }
            }
            catch (Exception exception)
            {
                // This catches the constructor failure rethrown above and anything thrown outside
                // the inner handlers, so those exceptions are traced rather than propagated.
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), exception);
            }
        }

        /// <summary>
        /// Each step has its own handler, so a failed config-backup cleanup is traced as a warning
        /// and the host is still closed.
        /// </summary>
        public void UnloadService()
        {
            try
            {
                agentCustomAuthService.ConfigBackupCloseAndCleanup();
            }
            catch (Exception ex)
            {
                logProvider.TraceWarning(this, MethodBase.GetCurrentMethod(), "Failed to property close config agent custom auth config backup", ex);
            }

            try
            {
                // The null-conditional covers BuildService never having run, or having failed
                // before the host existed. A Close that throws is traced but is not followed by an
                // Abort.
                serviceHost?.Close();
            }
            catch (Exception exception)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentCustomAuthServiceManager).FullName, MethodBase.GetCurrentMethod().Name), exception);
            }
        }
    }
}
