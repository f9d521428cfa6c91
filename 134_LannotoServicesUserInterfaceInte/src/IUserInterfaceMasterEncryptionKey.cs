/*
 * Declares the master encryption key operations as JSON web endpoints answering with a
 * SimpleResponse: reading the key is a GET, while setting it, testing it and pre-verifying
 * challenge credentials are POSTs whose single argument is the whole body.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Services.UserInterface.Interface.Dto;

namespace Lannoto.Services.UserInterface.Interface
{
    /// <summary>
    /// The controller's master encryption key operations (the engine's api/MasterEncryptionKey repeats them).
    /// </summary>
    [ServiceContract]
    public interface IUserInterfaceMasterEncryptionKey
    {
        [OperationContract]
        [WebGet(ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse GetMasterEncryptionKey();

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse SetMasterEncryptionKey(SetMasterEncryptionKeyRequestBrief setMasterEncryptionKeyRequestBrief);

        /// <summary>
        /// The body style is the default Bare, so the body is one JSON string, not an object
        /// holding a key property.
        /// </summary>
        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse TestMasterEncryptionKey(string key);

        [OperationContract]
        [WebInvoke(Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
        SimpleResponse PreVerifySecurityChallengeCredentials(SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief);
    }
}
