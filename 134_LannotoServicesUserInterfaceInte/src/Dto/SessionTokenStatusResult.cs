/*
 * Serializable reply stating whether the session token is valid, alongside a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SessionTokenStatusResult
    {
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
        [DataMember] public bool SessionTokenValid { get; set; }
    }
}
