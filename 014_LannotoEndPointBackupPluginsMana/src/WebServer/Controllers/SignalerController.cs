using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Lannoto.EndPointBackup.Contracts.Interfaces.JsonWebToken;
using Lannoto.EndPointBackup.JsonWebToken;
using Lannoto.EndPointBackup.Providers.Security;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers
{
    /// <summary>
    /// The hub runs the same checks as JsonWebTokenAttribute (token decode, expiry and the X-XSRF
    /// match) but does not look up the server-side session.
    /// </summary>
    [HubName("Signaler")]
    [SignalerController.AuthorizeConnection]
    public class SignalerController : Microsoft.AspNet.SignalR.Hub
    {
        private readonly ITokenProvider tokenProvider;
        public SignalerController()
        {
            // The token provider is built from the app settings keys, not taken from the
            // container, so both keys must be present in configuration.
            this.tokenProvider = new TokenProvider(new CryptographyProvider(),
                ConfigurationManager.AppSettings["JsonWebTokenEncryptionKey"],
                ConfigurationManager.AppSettings["JsonWebTokenHashingKey"]);
        }

        
        public override Task OnConnected()
        {
            // Throwing here does not refuse the connection; AuthorizeConnection runs these checks
            // before the connection is made and refuses a caller that fails them.
            if (!this.Context.RequestCookies.ContainsKey("JWT"))
            {
                throw new Exception("Failed to authenticate user.");
            }

            this.HandeJWt(this.Context.RequestCookies["JWT"].Value);

            return base.OnConnected();
        }

        private void HandeJWt(string jsonWebToken)
        {
            Tuple<ITokenHeader, ITokenPayload> decodedToken;
            try
            {
                decodedToken = this.tokenProvider.DecodeJsonWebToken(jsonWebToken);
            }
            catch (Exception)
            {
                // Any decode failure is reported as the same "Invalid JWT" error, with the cause
                // dropped.
                throw new Exception("Invalid JWT");
            }

            var payload = decodedToken.Item2;

            if (payload.Expires <= DateTime.UtcNow)
            {
                throw new Exception("Expired JWT");
            }

            this.HandleCSRF(payload);
        }

        private void HandleCSRF(ITokenPayload jwtPayload)
        {
            string xsrfToken = string.Empty;
            try
            {
                var headerValues = this.Context.Request.Headers.GetValues("X-XSRF")?.ToList() ?? new System.Collections.Generic.List<string>();

                // Exactly one X-XSRF value is required; zero or several values leave the token
                // empty, which is then rejected.
                if (headerValues.Count == 1)
                {
                    xsrfToken = headerValues.FirstOrDefault();
                }
            }
            catch (Exception)
            {
                throw new Exception("Invalid CSRF Token");
            }

            if (string.IsNullOrWhiteSpace(xsrfToken))
            {
                throw new Exception("XSRF header not present");
            }


            // The comparison ignores case, so it matches GUID text whatever its letter case.
            if (!jwtPayload.XsrfToken.Equals(xsrfToken, StringComparison.InvariantCultureIgnoreCase))
            {
                throw new Exception("XSRF header mismatch. Possible attack.");
            }
        }

        public void Heartbeat(string message)
        {

        }

        /// <summary>
        /// Hub authorization, which SignalR runs before the connection is made: a caller that fails
        /// OnConnected's checks is refused (401) and so never receives the hub's broadcasts.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class)]
        private sealed class AuthorizeConnectionAttribute : Attribute, IAuthorizeHubConnection
        {
            public bool AuthorizeHubConnection(HubDescriptor hubDescriptor, IRequest request)
            {
                try
                {
                    new SignalerController { Context = new HubCallerContext(request, null) }.OnConnected();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }


    }
}
