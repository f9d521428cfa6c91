/*
 * Declares one operation that authenticates a caller from its ServiceAuthDetails.
 */
namespace Lannoto.Store.Services.Contracts
{
    public interface IAuthManager
    {
        void Authenticate(ServiceAuthDetails authDetails);
    }
}
