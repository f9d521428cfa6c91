using System;
using System.Configuration;
using System.Threading.Tasks;
using Lannoto.PhysicalBackup.Contracts.Interfaces.JsonWebToken;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Security;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.JsonWebToken;

namespace Lannoto.PhysicalBackup.Controllers
{
    /// <summary>
    /// Clients connect by the hub name "Signaler", not the class name, so renaming the class does
    /// not change the client contract.
    /// </summary>
    [HubName("Signaler")]
    [SignalerController.AuthorizeConnection]
    public class SignalerController : Microsoft.AspNet.SignalR.Hub
    {
        private ITokenProvider tokenProvider;

        public SignalerController()
        {
            // Built by hand with keys from app settings, so this hub must be able to decode the
            // same tokens the web API issues, using the same configured keys.
            tokenProvider = new TokenProvider(new CryptographyProvider(),
                    ConfigurationManager.AppSettings["JsonWebTokenEncryptionKey"], ConfigurationManager.AppSettings["JsonWebTokenHashingKey"]
                );

        }
        public override Task OnConnected()
        {
            // Throwing here does not refuse the connection; AuthorizeConnection runs these checks
            // before the connection is made and refuses a caller that fails them. The token is read
            // only from the "JWT" cookie.
            if (!this.Context.RequestCookies.ContainsKey("JWT"))
            {
                throw new Exception("Failed to authenticate user.");
            }

            HandeJWt(Context.RequestCookies["JWT"].Value);
            

            return base.OnConnected();
        }

        private void HandeJWt(string jsonWebToken)
        {
            Tuple<ITokenHeader, ITokenPayload> tokenDecode;
            try
            {
                // Any decode failure is replaced by a generic message so token details do not
                // reach the client.
                tokenDecode = this.tokenProvider.DecodeJsonWebToken(jsonWebToken);
            }
            catch (Exception)
            {
                throw new Exception("Invalid JWT");
            }

            // A token that expires exactly now already counts as expired; the comparison is in
            // UTC.
            if (tokenDecode.Item2.Expires <= DateTime.UtcNow)
            {
                throw new Exception("Expired JWT");
            }

        }

        /// <summary>
        /// No body is needed; a call from the client only keeps the connection active.
        /// </summary>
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
