/*
 * Opens one authenticated vSphere session and ends it on disposal. The constructor builds the Vim
 * SDK URL and an optional SSO URL from the addresses and the ports list, then creates a plain Vim
 * channel. With an SSO address, it trades the credentials for a token and logs in with that token
 * over a new channel. Without one, it retrieves the service content and logs in with username and
 * password on the plain channel. If a stage fails, the failure can be turned into a coded
 * exception, and the partly built session is disposed before the error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using Lannoto.Contracts.Interfaces.Logging;
using Tracer = Lannoto.Common.Tracing.Tracer;
using Lannoto.Providers.Security;

namespace Lannoto.Providers.Vmware
{
    /// <summary>
    /// Manage VimService and session state of one VC connection.
    /// </summary>
    public class SessionManager : IDisposable
    {
        private bool disposed;
        #region Initialization Related

        public SessionManager(string vSphereAddress, string ssoAddress, string username, string password, List<int> ports, string ssoCertificatePath="", string ssoCertificatePrivateKeyPassword = "", bool ssoUseDefaultCertificate = true, ILogProvider logProvider = null)
        {
            this.Username = username;
            this.Password = password;
            this.VimPort = ports != null && ports.Count > 0 && ports[0] != 0 ? ports[0] : 443;//default for Vim is 443  
            this.VddkHost = vSphereAddress;
            this.VimUrl = string.Format("https://{0}:{1}/sdk", VddkHost, VimPort);
            Tracer.Info(string.Format("VimUrl is set to {0}", VimUrl), this, ".ctor");
            if (!string.IsNullOrEmpty(ssoAddress))
            {
                // The second entry sets the SSO port. A list with one entry, or with ports[1] ==
                // 0, falls back to 7444. Without an SSO address, SsoPort and SsoUrl are never set.
                this.SsoPort = ports != null && ports.Count >= 2 && ports[1] != 0 ? ports[1] : 7444;//default for SSO 7444    
                this.SsoUrl = string.Format("https://{0}:{1}/sts/STSService?wsdl", ssoAddress, SsoPort);
                Tracer.Info(string.Format("SsoAddress is set to {0}:{1}", ssoAddress, SsoPort), this, ".ctor");
            }

            // Both login paths pass this reference to RetrieveServiceContent, so it must exist
            // before either path runs.
            InitialiseServiceInstanceManagedObjectReference();

            // connectStep moves forward just before each call that can fail, so the catch block
            // knows which stage threw.
            ConnectStep connectStep = ConnectStep.VimPort;
            try
            {
                InitialiseVimPort(VimUrl);

                if (!String.IsNullOrEmpty(ssoAddress))   // SSO
                {
                    connectStep = ConnectStep.SsoLogin;
                    // On the SSO path, connectStep never reaches ServiceContent or Login. A
                    // failure inside LoginByToken is therefore reported as SsoLogin, which only
                    // the certificate check translates.
                    this.AuthenticationToken = Providers.Vmware.SSO.AcquireHokTokenByUserCredential.AcquireHoKTokenByUserCredential.GetToken(this.SsoUrl, username, password, ssoCertificatePath, ssoCertificatePrivateKeyPassword, ssoUseDefaultCertificate, logProvider);
                    Tracer.Info(@"Authentication Token retrieved from SSO Server, Connection to vSphere", this, ".ctor");
                    // Release the plain channel so LoginByToken can build its own.
                    this.VimFactory?.Close();
                    // LoginByToken throws InvalidOperationException while either member is still
                    // set, so both are cleared first.
                    this.VimFactory = null;
                    this.VimService = null;
                    LoginByToken(this.AuthenticationToken);
                }
                else
                {
                    Tracer.Info(@"Connecting to vSphere with regular username/password", this, ".ctor");
                    connectStep = ConnectStep.ServiceContent;
                    this.ServiceContent =
                        this.VimService.RetrieveServiceContent(ServiceInstanceMor);
                    Tracer.Info("Initialised and set ServiceContent", this, ".ctor");
                    connectStep = ConnectStep.Login;
                    VimService.Login(ServiceContent.sessionManager, this.Username, this.Password, null);
                }

                Tracer.Info("Connected to vSphere", this, ".ctor");
            }
            catch (Exception ex)
            { 
                // A null result means the step has no mapping. The bare throw below then rethrows
                // the original exception with its stack trace intact.
                Exception translatedException = TranslateConnectionFailure(ex, connectStep, vSphereAddress);

                Tracer.Info("Disposing session after exception has been thrown", this, ".ctor");
                // Dispose logs out only when ServiceContent holds a session manager. After an
                // early failure it just closes the factory. Errors inside Dispose are swallowed,
                // so the connection error is what propagates.
                Dispose();
                Tracer.Info("Session disposed", this, ".ctor");
               
                if(translatedException == null)
                {
                    throw;
                }
                else
                {
                    throw translatedException;
                } 
            }
        }

        /// <summary>
        /// Connection stages in the order the constructor enters them; TranslateConnectionFailure
        /// maps each one to an error code.
        /// </summary>
        enum ConnectStep
        {
            VimPort,
            SsoLogin,
            ServiceContent,
            Login
        }

        /// <summary>
        /// Returns a replacement exception, or null to keep the original. The certificate check
        /// runs first and applies at any stage. Error codes travel in the message text, and the
        /// VimPort codes append VimUrl after a "|^|" separator.
        /// </summary>
        Exception TranslateConnectionFailure(Exception ex, ConnectStep step, string vSphereAddress)
        {
            Dictionary<string, object> SummarizeException(Exception fullEx)
            {
                return new Dictionary<string, object>
                {
                    {"ExceptionType", fullEx.GetType().FullName },
                    {"ExceptionMessage", fullEx.Message }
                };
            }

            if (SecurityExceptionHelper.IsCertificateValidationFailure(ex))
            {
                Tracer.Warn("The certificate of vSphere at " + vSphereAddress + " could not be validated", SummarizeException(ex), this, "TranslateConnectionFailure");
                return SecurityExceptionHelper.CreateCertificateValidationException("ALTERR_VMWARESESSIONMANAGER_007", ex, vSphereAddress);
            }

            Tracer.Warn(
                string.Format(
                    "Could not connect to vSphere at {0} during {1}",
                    vSphereAddress,
                    step),
                SummarizeException(ex),
                this,
                "TranslateConnectionFailure");

            switch (step)
            {
                case ConnectStep.VimPort:
                    if (ex is UriFormatException)
                        return new Exception("ALTERR_VMWARESESSIONMANAGER_003|^|" + VimUrl, ex);
                    else
                        return new Exception("ALTERR_VMWARESESSIONMANAGER_004|^|" + VimUrl, ex);

                case ConnectStep.ServiceContent:
                    return new CommunicationException("ALTERR_VMWARESESSIONMANAGER_005", ex);

                case ConnectStep.Login:
                    // FaultException<T> derives from CommunicationException, so InvalidLogin is
                    // tested explicitly. It becomes an AuthenticationException, as does any
                    // exception that is not a CommunicationException. Other communication faults
                    // break out of the switch and the method returns null.
                    if (ex is FaultException<Vim25Api.InvalidLogin> || !(ex is CommunicationException))
                    {
                        return new AuthenticationException("ALTERR_VMWARESESSIONMANAGER_006", ex);
                    }
                    break;

            }
            return null;
        }

        /// <summary>
        /// Precondition: VimService and VimFactory are both null. Builds a channel carrying the
        /// certificate from SamlTokenHelper and the issued token, then fetches the service content
        /// over it.
        /// </summary>
        private void LoginByToken(vmware.sso.RequestSecurityTokenResponseType token)
        {
            if (this.VimService != null)
            {
                throw new InvalidOperationException("VimService");
            }

            if (this.VimFactory != null)
            {
                throw new InvalidOperationException("VimFactory");
            }

            (this.VimService, this.VimFactory) = SSO.LoginByToken.LoginHelper.GetVimService(this.VimUrl, null, null, SSO.SamlTokenHelper.GetCertificate(), token.RequestedSecurityToken);

            this.ServiceContent = this.VimService.RetrieveServiceContent(ServiceInstanceMor);
            // Without a session manager, no login happens here. Dispose will then skip logout as
            // well.
            if (this.ServiceContent.sessionManager != null)
            {
                this.VimService.LoginByToken(this.ServiceContent.sessionManager, null);
            }
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. The finalizer path (disposing false)
        /// only sets the flag and touches no managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    try
                    {
                        Tracer.Info(@"Dispose on SessionManager called. Terminating vSphere session", this, nameof(Dispose));
                        if (this.ServiceContent != null && this.ServiceContent.sessionManager != null)
                        {
                            // If VimService is null, the null-conditional call skips the logout.
                            this.VimService?.Logout(this.ServiceContent.sessionManager);
                            Tracer.Info("vSphere session has been terminated", this, nameof(Dispose));
                            // VimService is cleared only after a logout. On the else branch it
                            // stays set.
                            this.VimService = null;
                        }
                        else
                        {
                            Tracer.Info(@"Session does not exist - No need to logout", this, nameof(Dispose));
                        }

                        // The factory is closed whether or not a logout took place, so the channel
                        // is released even for a session that never logged in.
                        this.VimFactory?.Close();
                        this.VimFactory = null;
                    }
                    catch (Exception ex)
                    {
                        // If logout or close fails, the error is logged and swallowed. disposed is
                        // still set to true afterwards, so a retry will not happen.
                        Tracer.Info(@"Could not logout of vSphere", ex, this, nameof(Dispose));
                    }
                }
                this.disposed = true;
            }
        }

        ~SessionManager()
        {
            Dispose(false);
        }

        #region Internal Methods

        private void InitialiseServiceInstanceManagedObjectReference()
        {
            // A fixed reference to the root ServiceInstance object, which RetrieveServiceContent
            // needs to return the session manager and other entry points.
            this.ServiceInstanceMor = new Vim25Api.ManagedObjectReference { type = "ServiceInstance", Value = "ServiceInstance" };
            Tracer.Info("Initialised and set Service Instance Managed Object Reference", this, nameof(InitialiseServiceInstanceManagedObjectReference));
        }

        /// <summary>
        /// Builds the unauthenticated channel with no certificate or token. Like LoginByToken, it
        /// refuses to overwrite an existing service or factory.
        /// </summary>
        private void InitialiseVimPort(string hostUrl)
        {
            if (this.VimService != null)
            {
                throw new InvalidOperationException("VimService");
            }

            if (this.VimFactory != null)
            {
                throw new InvalidOperationException("VimFactory");
            }

            (this.VimService, this.VimFactory) = SSO.LoginByToken.LoginHelper.GetVimService(hostUrl, null, null, null, null);

            Tracer.Info("Initialised VimPort", this, nameof(InitialiseVimPort));
        }
        #endregion

        #region Properties

        public string VimUrl { get; private set; }

        public string VddkHost { get; private set; }

        public string SsoUrl { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public int VimPort { get; private set; }

        public int SsoPort { get; private set; }

        public Vim25Api.ManagedObjectReference ServiceInstanceMor { get; private set; }

        /// <summary>
        /// Set either by InitialiseVimPort or by LoginByToken. After an SSO login, it is the
        /// token-bearing channel rather than the plain one.
        /// </summary>
        public Vim25Api.VimPortType VimService { get; private set; }

        /// <summary>
        /// Owns the channel behind VimService. It is closed and cleared in Dispose, and also before
        /// a token login.
        /// </summary>
        private ChannelFactory<Vim25Api.VimPortType> VimFactory { get; set; }


        /// <summary>
        /// Set by whichever login path ran. Its sessionManager is what Dispose passes to Logout.
        /// </summary>
        public Vim25Api.ServiceContent ServiceContent { get; private set; }

        /// <summary>
        /// Kept after LoginByToken uses its RequestedSecurityToken. Nothing else in this class
        /// reads it.
        /// </summary>
        private vmware.sso.RequestSecurityTokenResponseType AuthenticationToken { get; set; }

        #endregion
    }
} 
