/*
 * Declares a sessionful WCF admin contract whose only initiating operation is Init, so Init must
 * come first.
 */
using System.ServiceModel;

namespace Lannoto.Store.Services.Contracts
{
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IAdminService
    {
        [OperationContract(IsInitiating = true, Action = "Init")]
        void Init();

        /// <summary>
        /// Non-initiating, so a session that Init has not started cannot call it.
        /// </summary>
        [OperationContract(IsInitiating = false, Action = "AddSessionToken")]
        void AddSessionToken(ServiceAuthDetails authDetails);
        [OperationContract(IsInitiating = false, Action = "RemoveSessionToken")]
        void RemoveSessionToken(ServiceAuthDetails authDetails);

    }
}
