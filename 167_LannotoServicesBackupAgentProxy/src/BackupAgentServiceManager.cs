/*
 * Hosts the backup agent's WCF service: BuildService wraps the given service instance in a
 * ServiceHost, adds a net.tcp endpoint with message security and user-name credentials checked by
 * BackupAgentUserNamePasswordValidator (no security under Mono), and opens it, and UnloadService
 * closes it. The binding's credential type and size limits mirror what BackupAgentClientManager
 * sets on the client, so both sides have to be changed together. BuildService traces failures
 * instead of rethrowing them, so a failed start shows only in the log and in the host's state.
 * serviceHost is shared by the two methods, and UnloadService does nothing until BuildService has
 * assigned it.
 */
using System; 
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

using Lannoto.Base.Security;
using System.IdentityModel.Selectors;

using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Interface.Helpers;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Services.BackupAgent.Proxy
{
    public class BackupAgentServiceManager : IServiceManager
    {
        // Mono's WCF has no message security and no reliable session on net.tcp: there the service
        // runs the same contract without security, listening on the loopback address only.
        private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// Null until BuildService constructs it; UnloadService relies on that check.
        /// </summary>
        private ServiceHost serviceHost;

        private readonly IBackupAgentService backupAgentService;
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        /// <summary>
        /// Relative endpoint address appended to the base URI; clients reach it as their
        /// ServerWcfChannelName.
        /// </summary>
        private readonly string serviceAddress;
        private readonly string seviceListenerAddress;

        /// <summary>
        /// Every argument is required and null throws ArgumentNullException, but empty strings
        /// pass.
        /// </summary>
        public BackupAgentServiceManager(IBackupAgentService backupAgentService,
                ILogProvider                                logProvider,
                IProfileFolderProvider                      profileFolderProvider,
                IServiceCredentialManagement                serviceCredentialManagement,
                string                                      serviceAddress,
                string											seviceListenerAddress)
        {
            this.backupAgentService = backupAgentService ?? throw new ArgumentNullException(nameof(backupAgentService));
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.profileFolderProvider = profileFolderProvider ?? throw new ArgumentNullException(nameof(profileFolderProvider));
            this.serviceCredentialManagement = serviceCredentialManagement ?? throw new ArgumentNullException(nameof(serviceCredentialManagement));
            this.serviceAddress = serviceAddress ?? throw new ArgumentNullException(nameof(serviceAddress));
            this.seviceListenerAddress = seviceListenerAddress ?? throw new ArgumentNullException(nameof(seviceListenerAddress));
        }

        public void BuildService()
        {
            // Set only after Open succeeds, so the finally block below aborts a host that failed
            // while being configured or opened.
            bool openStatus = false;

            try
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "Attempting to Host WCF Service");

                try
                {
                    serviceHost = new ServiceHost(backupAgentService, new Uri(string.Format("net.tcp://{0}:{1}", OnMono ? "127.0.0.1" : seviceListenerAddress, BackupAgentStartupHelper.Configuration.Port)));
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
                    // Rethrown to the outer catch, which traces it a second time and leaves
                    // serviceHost as it was.
                    throw;
                }

                try
                {
                    var nettcp = new NetTcpBinding
                                     {
                                         Security =
                                             {
                                                 Mode = OnMono ? SecurityMode.None : SecurityMode.Message,
                                                 Message =
                                                     {
                                                         ClientCredentialType =
                                                             MessageCredentialType.UserName
                                                     }
                                             },

                                         //Maximum message size
                                         //Message size limit exceeded error inside the WCF layer.
                                         //Reproducible on customer's sytems. Original value is 65536. The exact numbers
                                         //were not used to give some additional buffer to the maximum message size.
                                         //Value found by trial and error. Higher value than 16777216. Ultimate value
                                         //likely dependant on product and function.
                                         MaxReceivedMessageSize = 20971520,

                                         //Maximum allowed size of virtual machine configuration. Value derived from documentation:
                                         //http://msdn.microsoft.com/en-us/library/ms410790(v=vs.110).aspx
                                         ReaderQuotas =
                                             {
                                                 MaxStringContentLength = int.MaxValue,

                                                 //Maximum allowed number of resources per virtual machine configuration.
                                                 //Currently used to supply CPU cap percentage limit, IOPS limit, network
                                                 //bandwidth percentage, chained checkpoints setting, etc.
                                                 //Max 5-6-7 resources per VM on Hyper-V
                                                 MaxArrayLength = 2097152
                                             }
                                     };

                    // A session with no incoming message for 60 minutes is dropped by the service,
                    // whatever longer timeouts a client sets.
                    nettcp.ReceiveTimeout = TimeSpan.FromMinutes(60);
                    if (!OnMono) nettcp.ReliableSession.InactivityTimeout = TimeSpan.FromMinutes(60);

                    // Only this one endpoint is added, so the host exposes IBackupAgentService and
                    // nothing else.
                    serviceHost.AddServiceEndpoint(typeof(IBackupAgentService), nettcp, serviceAddress);

                    // Raises WCF's default throttles to Int32.MaxValue so they never limit how
                    // many clients connect or call at once.
                    var myServiceThrottlingBehavior = new ServiceThrottlingBehavior
                                                          {
                                                              MaxConcurrentSessions = Int32.MaxValue,
                                                              MaxConcurrentInstances = Int32.MaxValue,
                                                              MaxConcurrentCalls = Int32.MaxValue
                                                          };

                    // Add this custom behavior to the service host description
                    serviceHost.Description.Behaviors.Add(myServiceThrottlingBehavior);

                    // Every user-name token is handed to the custom validator; under Mono, with
                    // security mode None, no token is sent and the validator is not reached.
                    serviceHost.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = UserNamePasswordValidationMode.Custom;
                    serviceHost.Credentials.UserNameAuthentication.CustomUserNamePasswordValidator =
                        new BackupAgentUserNamePasswordValidator(serviceCredentialManagement, profileFolderProvider, logProvider);

                    // Message security with user-name credentials needs a service certificate;
                    // this one is fetched with true, where the client asks for the same name with
                    // false.
                    serviceHost.Credentials.ServiceCertificate.Certificate =
                        Base.Security.CertificateGenerator.GetCertificate(Base.Security.CertificateGenerator.Names.BackupAgent, true);
                    // Client certificate checks are turned off, matching the client, which turns
                    // off checks on this service certificate.
                    serviceHost.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
                    serviceHost.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

                    // Throws if, for example, the port is already taken; the catch traces it and
                    // the finally aborts the host.
                    serviceHost.Open();
                    // Mono's ServiceHost.Open leaves a completed transaction scope as the thread's
                    // ambient transaction, which the database connections opened next would enlist in.
                    if (OnMono) System.Transactions.Transaction.Current = null;
                    // Clearing the ambient transaction comes before this flag, so a failure there
                    // still counts as a failed start.
                    openStatus = true;
                }
                catch (Exception ex)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
                }
                finally
                {
                    if (!openStatus)
                    {
                        serviceHost.Abort();
                    }
                }

                // The state is checked rather than openStatus, so an aborted host lands in the
                // failure branch as well.
                if (serviceHost.State == CommunicationState.Opened)
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "WCF Service Host Successful - CommunicationState Opened");
                    // BaseAddresses holds the single URI given to the constructor.
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), String.Format("Lannoto Backup Agent - Listening on: {0}", serviceHost.BaseAddresses[0]));
                }
                else
                {
                    logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), "WCF Service Host Failed");
					// Close is tried first and Abort follows only if it threw, so the host ends
					// closed or aborted.
					bool closeSuccess = false;
					try
					{
						serviceHost.Close();
						closeSuccess = true;
					}
					catch (Exception ex)
					{
						logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
					}
					finally
					{
						if (!closeSuccess) {
							serviceHost.Abort();
						}
					}
                }
            }
            catch (Exception ex)
            {
                // Outermost catch: failures are traced and BuildService returns without telling
                // its caller.
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
            }
        }

        /// <summary>
        /// Closes the host for a normal shutdown; a failed Close is traced and the host is not
        /// aborted afterwards.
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
            catch (Exception ex)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(typeof(BackupAgentServiceManager).FullName, MethodBase.GetCurrentMethod().Name), ex);
            }
        }
    }
}
