/*
 * Forwards the adding and removing of session tokens to the shared AuthManager given to the
 * constructor. Init does nothing, and the service keeps no state of its own besides that manager.
 */
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server.Admin
{
    internal class AdminService : IAdminService
    {
        private readonly AuthManager _authTokenManager;

        public AdminService(AuthManager authTokenManager)
        {
            _authTokenManager = authTokenManager;
        }

        public void Init()
        {
        }

        public void AddSessionToken(ServiceAuthDetails authDetails)
        {
            _authTokenManager.AddToken(authDetails);
        }

        public void RemoveSessionToken(ServiceAuthDetails authDetails)
        {
            _authTokenManager.RemoveToken(authDetails);
        }
    }
}
