/*
 * Sets up and tears down the net.tcp WCF link to an agent service, on both the calling side and
 * the hosting side. On the calling side, AgentProxyHelper asks AgentClientManager for a
 * ChannelFactory built from an IServiceConnectionDetails (defaults come from
 * AgentConnectionDetails, and timeout sets from AgentConnectionTimeouts). It then opens one
 * channel, runs the caller's delegate on it and closes it, and in every case passes the factory
 * and channel to SafelyDisposeChannelFactory. On the hosting side, AgentServiceManager puts one
 * service instance in a ServiceHost whose message quotas and security mode match the client's.
 * BuildService must run before UnloadService has a host to close. Both sides check once per type
 * whether they run on Mono, and drop security and reliable-session settings there.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceModel.Security;
using System.Xml.Serialization;
using Lannoto.Base.Security;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Base.Utilities.Wcf;
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.Agent.Interface;

namespace Lannoto.Services.Agent.Proxy
{
    /// <summary>
    /// Builds client channel factories and releases them. Apart from the optional log provider it
    /// holds no state, so one instance can serve any number of calls.
    /// </summary>
    public class AgentClientManager : IServiceClientManager
    {
        // Mono's WCF has no reliable session and no message or certificate transport security on
        // net.tcp: there the client runs the same contract without security, as the host does
        // (AgentServiceManager).
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// May be null. Every use goes through ?., so a missing provider simply skips tracing.
        /// </summary>
        private readonly ILogProvider logProvider;

        public AgentClientManager(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider;
        }

        /// <summary>
        /// Returns a new factory that is not yet opened, and the caller owns it. The factory gets
        /// one of five timeout sets, the security mode, the message quotas, the endpoint URI with
        /// its expected DNS identity, the serializer graph limit and the credentials, in that
        /// order.
        /// </summary>
        public ChannelFactory<T> GetChannelFactory<T>(IServiceConnectionDetails connectionDetails, ServiceTimeoutType timeoutType = ServiceTimeoutType.Short)
        {
            var bindingTcp = new NetTcpBinding();

            // The timeout set is chosen here. For example, Medium with the constructor defaults
            // gives open and close 30 seconds, and send, receive and inactivity 5 minutes each. If
            // the chosen set is null, the property read throws NullReferenceException.
            switch (timeoutType)
            {
                case ServiceTimeoutType.Short:
                    bindingTcp.OpenTimeout = connectionDetails.ShortTimeouts.OpenTimeout;
                    bindingTcp.CloseTimeout = connectionDetails.ShortTimeouts.CloseTimeout;
                    bindingTcp.SendTimeout = connectionDetails.ShortTimeouts.SendTimeout;
                    bindingTcp.ReceiveTimeout = connectionDetails.ShortTimeouts.ReceiveTimeout;
                    if (!OnMono) bindingTcp.ReliableSession.InactivityTimeout = connectionDetails.ShortTimeouts.InactivityTimeout;
                    break;
                case ServiceTimeoutType.Medium:
                    bindingTcp.OpenTimeout = connectionDetails.MediumTimeouts.OpenTimeout;
                    bindingTcp.CloseTimeout = connectionDetails.MediumTimeouts.CloseTimeout;
                    bindingTcp.SendTimeout = connectionDetails.MediumTimeouts.SendTimeout;
                    bindingTcp.ReceiveTimeout = connectionDetails.MediumTimeouts.ReceiveTimeout;
                    if (!OnMono) bindingTcp.ReliableSession.InactivityTimeout = connectionDetails.MediumTimeouts.InactivityTimeout;
                    break;
                case ServiceTimeoutType.Long:
                    bindingTcp.OpenTimeout = connectionDetails.LongTimeouts.OpenTimeout;
                    bindingTcp.CloseTimeout = connectionDetails.LongTimeouts.CloseTimeout;
                    bindingTcp.SendTimeout = connectionDetails.LongTimeouts.SendTimeout;
                    bindingTcp.ReceiveTimeout = connectionDetails.LongTimeouts.ReceiveTimeout;
                    if (!OnMono) bindingTcp.ReliableSession.InactivityTimeout = connectionDetails.LongTimeouts.InactivityTimeout;
                    break;
                case ServiceTimeoutType.Infinite:
                    bindingTcp.OpenTimeout = connectionDetails.InfiniteTimeouts.OpenTimeout;
                    bindingTcp.CloseTimeout = connectionDetails.InfiniteTimeouts.CloseTimeout;
                    bindingTcp.SendTimeout = connectionDetails.InfiniteTimeouts.SendTimeout;
                    bindingTcp.ReceiveTimeout = connectionDetails.InfiniteTimeouts.ReceiveTimeout;
                    if (!OnMono) bindingTcp.ReliableSession.InactivityTimeout = connectionDetails.InfiniteTimeouts.InactivityTimeout;
                    break;
                // Any value not listed above uses CustomTimeouts, including Custom itself and
                // integers cast to the enum.
                default:
                    bindingTcp.OpenTimeout = connectionDetails.CustomTimeouts.OpenTimeout;
                    bindingTcp.CloseTimeout = connectionDetails.CustomTimeouts.CloseTimeout;
                    bindingTcp.SendTimeout = connectionDetails.CustomTimeouts.SendTimeout;
                    bindingTcp.ReceiveTimeout = connectionDetails.CustomTimeouts.ReceiveTimeout;
                    if (!OnMono) bindingTcp.ReliableSession.InactivityTimeout = connectionDetails.CustomTimeouts.InactivityTimeout;
                    break;
            }   

            // Off Mono, the transport is secured and each message carries Windows credentials.
            // When Mode is None, the credential-type settings below have no effect.
            bindingTcp.Security.Mode = OnMono ? SecurityMode.None : SecurityMode.TransportWithMessageCredential;
            bindingTcp.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            bindingTcp.Security.Message.ClientCredentialType = MessageCredentialType.Windows;
            // These size and quota values are the same as in the host binding in BuildService.
            // Each side enforces its own limit on what it receives, so both ends need changing
            // together.
            bindingTcp.MaxReceivedMessageSize = 20971520;
            bindingTcp.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            bindingTcp.ReaderQuotas.MaxArrayLength = 2097152;

            var wcfChannelAddress = new Uri("net.tcp://" + connectionDetails.ServerAddress + ":" +
                                        connectionDetails.ServerPort + "/" + connectionDetails.ServerWcfChannelName);

            // Mono's net.tcp always adds a transaction flow element, whose factory leaves a completed
            // TransactionScope on the thread that closes it (as in 167's client); nothing flows transactions.
            Binding binding = bindingTcp;
            // CustomBinding copies the NetTcpBinding's elements, so the timeouts and quotas set
            // above carry over. Only the transaction flow element is taken out.
            if (OnMono) { var custom = new CustomBinding(bindingTcp); custom.Elements.Remove<TransactionFlowBindingElement>(); binding = custom; }
            // WCF checks this expected DNS identity against the service's credential when the
            // channel opens. A service presenting a certificate with another name fails at Open.
            var tcpFactory = new ChannelFactory<T>(binding,
                new EndpointAddress(wcfChannelAddress, CertificateGenerator.CreateDnsIdentity(CertificateGenerator.Names.LannotoServerCert)));

            // Raises the object-graph limit on each operation serialized by
            // DataContractSerializer. Operations that use another serializer keep their defaults.
            // This must happen before CreateChannel, which opens the factory and reads the
            // contract description.
            foreach (var op in tcpFactory.Endpoint.Contract.Operations)
            {
                var dataContractBehavior =
                    op.Behaviors.Find<DataContractSerializerOperationBehavior>() as
                        DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = WcfHelper.GetMaxItemsInObjectGraph();
                }
            }

            // Integrated mode sends the network credentials of the identity the process runs as.
            // Otherwise the explicit domain, user and password are used, and the empty-string
            // defaults are passed on unchanged.
            if (connectionDetails.UseIntegratedWindowsSecurity)
            {
                if (tcpFactory.Credentials != null)
                {
                    tcpFactory.Credentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;
                }
            }
            else
            {
                if (tcpFactory.Credentials != null)
                {
                    tcpFactory.Credentials.Windows.ClientCredential.Domain = connectionDetails.Domain;
                    tcpFactory.Credentials.Windows.ClientCredential.UserName = connectionDetails.Username;
                    tcpFactory.Credentials.Windows.ClientCredential.Password = connectionDetails.Password;
                }
            }

            // If the endpoint has no ClientCredentials behavior, the factory is returned without
            // the impersonation level or certificates set below.
            if (tcpFactory.Credentials == null)
            {
                return tcpFactory;
            }

            // Delegation lets the service act as the caller toward other machines, not only on its
            // own.
            tcpFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Delegation;
            // The client presents the same named certificate that the host uses as its service
            // certificate.
            tcpFactory.Credentials.ClientCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.LannotoServerCert, false);
            tcpFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
            tcpFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

            return tcpFactory;
        }

        /// <summary>
        /// Disposes the channel first and then the factory, each in its own try, and traces
        /// failures instead of throwing them. disposedCorrectly is true only when the factory
        /// closed and disposed without an exception. A null factory leaves it false, and a channel
        /// failure does not change it.
        /// </summary>
        public void SafelyDisposeChannelFactory<T>(ChannelFactory<T> tcpFactory, IClientChannel tcpProxy, out bool disposedCorrectly)
        {
            disposedCorrectly = false;
            if (tcpProxy != null)
            {
                try
                {
                    // Dispose closes the channel, which throws on a faulted one. That exception is
                    // traced, and the factory is still released.
                    tcpProxy.Dispose();
                }
                catch (Exception exc)
                {
                    logProvider?.Trace(logProvider?.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
                }
            }
            if (tcpFactory != null)
            {
                try
                {
                    // If Close throws, Dispose is skipped and the flag stays false.
                    tcpFactory.Close();
                    ((IDisposable) tcpFactory).Dispose();
                    disposedCorrectly = true;
                }
                catch (Exception exc)
                {
                    logProvider?.Trace(logProvider?.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
                }
            }
        }
    }

    /// <summary>
    /// Default connection details point at a local agent using integrated Windows security. Members
    /// marked XmlIgnore are not written by XmlSerializer. On reading, the serializer runs this
    /// constructor first, so the channel name and timeout sets keep their defaults and only the
    /// address, port, token, credentials and security flag come from the XML.
    /// </summary>
    public class AgentConnectionDetails : IServiceConnectionDetails
    {
        public const string ProtocolVersion = "9.0.0.0";

        public AgentConnectionDetails()
        {
            UseIntegratedWindowsSecurity = true;
            ServerAddress = "localhost";
            ServerPort = 36014.ToString();
            ServerWcfChannelName = "LannotoAgentService";
            Domain = string.Empty;
            Username = string.Empty;
            Password = string.Empty;
            SessionToken = string.Empty;
            // Arguments run in the order open, close, send, receive, inactivity. Short allows 30
            // seconds to open or close and 1 minute for everything else.
            ShortTimeouts = new AgentConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0), new TimeSpan(0, 1, 0));
            MediumTimeouts = new AgentConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0));
            LongTimeouts = new AgentConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(1, 0, 0), new TimeSpan(1, 0, 0), new TimeSpan(1, 0, 0));
            // Every limit is TimeSpan.MaxValue, so no operation on the channel times out.
            InfiniteTimeouts = new AgentConnectionTimeouts(TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue, TimeSpan.MaxValue);
            // The custom set starts out equal to the Medium set.
            CustomTimeouts = new AgentConnectionTimeouts(new TimeSpan(0, 0, 30), new TimeSpan(0, 0, 30), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0), new TimeSpan(0, 5, 0));
        }

        public string SessionToken { get; set; }

        public string ServerAddress { get; set; }

        public string ServerPort { get; set; }

        [XmlIgnore]
        public string ServerWcfChannelName { get; set; }

        public bool UseIntegratedWindowsSecurity { get; set; }

        public string Domain { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts ShortTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts MediumTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts LongTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts InfiniteTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts CustomTimeouts { get; set; }

        [XmlIgnore]
        public IServiceConnectionTimeouts SblTimeouts { get; set; }
    }

    /// <summary>
    /// Holds five timeouts that can be changed and are not checked here. Negative values are
    /// rejected by the NetTcpBinding setters when GetChannelFactory applies them.
    /// </summary>
    public class AgentConnectionTimeouts : IServiceConnectionTimeouts
    {
        public AgentConnectionTimeouts(TimeSpan open, TimeSpan close, TimeSpan send, TimeSpan receive, TimeSpan inactivity)
        {
            OpenTimeout = open;
            CloseTimeout = close;
            SendTimeout = send;
            ReceiveTimeout = receive;
            InactivityTimeout = inactivity;
        }

        public TimeSpan OpenTimeout { get; set; }
        public TimeSpan CloseTimeout { get; set; }
        public TimeSpan SendTimeout { get; set; }
        public TimeSpan ReceiveTimeout { get; set; }
        public TimeSpan InactivityTimeout { get; set; }
    }

    /// <summary>
    /// Runs one unit of work over a fresh connection. Each OpenConnection call builds its own
    /// factory and channel and releases both before returning.
    /// </summary>
    public class AgentProxyHelper<T> : IProxyHelper<T>
    {
        private readonly IServiceClientManager clientManager;
        private readonly ILogProvider logProvider;

        public AgentProxyHelper(ILogProvider logProvider = null)
        {
            this.logProvider = logProvider;
            clientManager = new AgentClientManager(logProvider);
        }

        /// <summary>
        /// Opens the channel, runs doWork, then closes it. On any exception the channel is aborted,
        /// the error is traced and it is rethrown, sometimes translated. The finally block releases
        /// the factory and channel on every path, including the early return.
        /// </summary>
        public void OpenConnection(IServiceConnectionDetails connectionDetails, OpenConnectionDelegate<T> doWork, string channelFactoryGuid = null, ServiceTimeoutType timeoutType = ServiceTimeoutType.Medium, bool skipErrorLogging = false)
        {
            IClientChannel proxy = null;
            ChannelFactory<T> tcpFactory = null;

            try
            {
                tcpFactory = clientManager.GetChannelFactory<T>(connectionDetails, timeoutType);

                proxy = (IClientChannel)tcpFactory.CreateChannel();

                // If no channel was created, doWork never runs and the caller gets no error. The
                // finally block still releases the factory.
                if (proxy == null) 
                    return;

                // Opening here makes connection and authentication failures surface before doWork
                // runs, bounded by the chosen OpenTimeout.
                proxy.Open();

                // The channel object implements both T and IClientChannel. Exceptions from calls
                // inside doWork reach the same catch blocks and are translated the same way.
                doWork((T)proxy);

                // Close waits up to CloseTimeout. If it throws, the matching catch aborts the
                // channel.
                proxy.Close();
            }
            catch (CommunicationException comExc)
            {
                // A faulted channel cannot be closed, so Abort drops it without a closing
                // handshake.
                if (proxy != null)
                    proxy.Abort();

                logProvider?.Trace(logProvider?.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), comExc);

                // This is a case-insensitive text match on the inner message: "Invalid credentials
                // supplied" becomes an AuthenticationException, but a message lacking either word
                // does not. It runs before the fault-code checks, so it takes priority over them.
                if (comExc.InnerException != null && comExc.InnerException.Message.ToLower().Contains("invalid") && comExc.InnerException.Message.ToLower().Contains("credential"))
                {
                    throw new AuthenticationException("ALTERR_BACKUPAGENTPROXY_001", comExc);
                }

                // Only the inner exception is inspected. FailedAuthentication maps to
                // AuthenticationException and InvalidSecurity to MessageSecurityException, each
                // wrapping the original. Any other fault is rethrown with its stack intact.
                var faultException = comExc.InnerException as FaultException;
                if (faultException != null)
                {
                    var fe = faultException;
                    if (string.Equals(fe.Code.SubCode?.Name, "FailedAuthentication", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new AuthenticationException("ALTERR_BACKUPAGENTPROXY_001", comExc);
                    }
                    if (string.Equals(fe.Code.SubCode?.Name, "InvalidSecurity", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new MessageSecurityException("ALTERR_BACKUPAGENTPROXY_002", comExc);
                    }
                    throw;
                }
                throw;
            }
            catch (TimeoutException timeoutExc)
            {
                if (proxy != null)
                    proxy.Abort();

                logProvider?.Trace(logProvider?.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), timeoutExc);
                throw;
            }
            catch (Exception exc)
            {
                if (proxy != null)
                    proxy.Abort();

                logProvider?.Trace(logProvider?.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
                throw;
            }
            finally
            {
                bool result;
                // The disposal result is discarded, and disposal errors are only traced.
                clientManager.SafelyDisposeChannelFactory(tcpFactory, proxy, out result);
            }
        }
    }

    /// <summary>
    /// Hosts the given object through the ServiceHost constructor for a single instance, so every
    /// client session is served by that one object.
    /// </summary>
    public class AgentServiceManager : IServiceManager
    {
        // Mono's WCF has no reliable session and no message security on net.tcp (and its Windows
        // transport security authenticates nobody): there the service runs the same contract
        // without security, as the client does (AgentClientManager), listening on the loopback
        // address only.
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        public readonly IAgentService backupAgentService;

        private readonly ILogProvider logProvider;

        /// <summary>
        /// A relative endpoint address appended to the base address. With listener "localhost",
        /// port "36014" and the client's default channel name, the endpoint matches the client's
        /// default URI.
        /// </summary>
        private readonly string serviceAddress;

        private readonly string seviceListenerAddress;

        private readonly string serviceListenerPort;

        /// <summary>
        /// Null until BuildService constructs a host.
        /// </summary>
        private ServiceHost serviceHost;

        /// <summary>
        /// Rejects null arguments but accepts empty strings.
        /// </summary>
        public AgentServiceManager(IAgentService backupAgentService, ILogProvider logProvider, string serviceAddress, string seviceListenerAddress, string serviceListenerPort)
        {
            if (backupAgentService == null)
            {
                throw new ArgumentNullException(nameof(backupAgentService));
            }
            if (logProvider == null)
            {
                throw new ArgumentNullException(nameof(logProvider));
            }
            if (serviceAddress == null)
            {
                throw new ArgumentNullException(nameof(serviceAddress));
            }
            if (seviceListenerAddress == null)
            {
                throw new ArgumentNullException(nameof(seviceListenerAddress));
            }
            if (serviceListenerPort == null)
            {
                throw new ArgumentNullException(nameof(serviceListenerPort));
            }

            this.backupAgentService = backupAgentService;
            this.logProvider = logProvider;
            this.serviceAddress = serviceAddress;
            this.seviceListenerAddress = seviceListenerAddress;
            this.serviceListenerPort = serviceListenerPort;
        }

        /// <summary>
        /// Never throws: the outer catch traces every failure. The caller learns the outcome only
        /// from the log and the host's state. A failure to construct the host leaves serviceHost as
        /// it was, and a failure while configuring or opening it aborts the host.
        /// </summary>
        public void BuildService()
        {
            bool seviceClosedCorrectly = false;
            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name),
                    "Attempting to Host WCF Service");

                try
                {
                    serviceHost = new ServiceHost(backupAgentService, new Uri("net.tcp://" + (OnMono ? "127.0.0.1" : seviceListenerAddress) + ":" + serviceListenerPort));
                }
                catch (Exception exc)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
                    throw;
                }

                try
                {
                    var bindingTcp = new NetTcpBinding
                    {
                        Security =
                        {
                            Mode = OnMono ? SecurityMode.None : SecurityMode.TransportWithMessageCredential,
                            Transport = 
                            { 
                                ClientCredentialType = TcpClientCredentialType.Windows
                            },
                            Message = 
                            {
                                ClientCredentialType = MessageCredentialType.Windows                                 
                            }
                        },
                        MaxReceivedMessageSize = 20971520,
                        ReaderQuotas =
                        {
                            MaxStringContentLength = int.MaxValue,
                            MaxArrayLength = 2097152
                        }
                    };
                    // On the service, ReceiveTimeout limits how long a session may go without an
                    // incoming message. Client sessions idle for more than an hour are dropped,
                    // even under the client's Long or Infinite sets.
                    bindingTcp.ReceiveTimeout = TimeSpan.FromMinutes(60);
                    if (!OnMono) bindingTcp.ReliableSession.InactivityTimeout = TimeSpan.FromMinutes(60);
                    serviceHost.AddServiceEndpoint(typeof(IAgentService), bindingTcp, serviceAddress);

                    // Setting each limit to int.MaxValue removes WCF's default caps on concurrent
                    // sessions, instances and calls.
                    var serviceBehaviour = new ServiceThrottlingBehavior
                    {
                        MaxConcurrentSessions = int.MaxValue,
                        MaxConcurrentInstances = int.MaxValue,
                        MaxConcurrentCalls = int.MaxValue
                    };
                    serviceHost.Description.Behaviors.Add(serviceBehaviour);

                    // The host presents the named certificate that the client also loads, but with
                    // true as the second argument.
                    serviceHost.Credentials.ServiceCertificate.Certificate = CertificateGenerator.GetCertificate(CertificateGenerator.Names.LannotoServerCert, true);
                    serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                    serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

                    // Open must come last, because the description and credentials can no longer
                    // be changed once the host is open.
                    serviceHost.Open();
                    // Mono's ServiceHost.Open leaves a transaction scope as the thread's ambient
                    // transaction (as in 167's service manager); the database connections opened next
                    // on this thread would read it once it is complete.
                    if (OnMono) System.Transactions.Transaction.Current = null;
                    // Set only after Open returns. Otherwise the finally block aborts the host,
                    // and the state check below logs a failure.
                    seviceClosedCorrectly = true;
                }
                catch (Exception exc)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
                }
                finally
                {
                    if (!seviceClosedCorrectly)
                    {
                        serviceHost.Abort();
                    }
                }

                if (serviceHost.State == CommunicationState.Opened)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), "WCF Service Host Successful - CommunicationState Opened");
                    // BaseAddresses holds only the one base address given to the constructor.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), $"Lannoto Agent - Listening on: {serviceHost.BaseAddresses[0]}");
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), "WCF Service Host Failed");

                    // Tries a graceful Close first, and falls back to Abort if Close throws.
                    bool reallyCorrect = false;
                    try
                    {
                        serviceHost.Close();
                        reallyCorrect = true;
                    }
                    catch (Exception exc)
                    {
                        logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
                    }
                    finally
                    {
                        if (!reallyCorrect)
                        {
                            serviceHost.Abort();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
            }
        }

        /// <summary>
        /// Returns quietly when no host was ever built. Exceptions from Close are traced and not
        /// thrown, and the field keeps its reference to the host.
        /// </summary>
        public void UnloadService()
        {
            try
            {
                if (serviceHost == null)
                {
                    return;
                }

                serviceHost.Close();
            }
            catch (Exception exc)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(AgentServiceManager).FullName, System.Reflection.MethodBase.GetCurrentMethod().Name), exc);
            }
        }
    }
}
