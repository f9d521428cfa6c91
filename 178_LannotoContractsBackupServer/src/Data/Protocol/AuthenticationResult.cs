/*
 * Wire result of an authentication call, serialized under the lowercase names given in the
 * DataMember attributes.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    [DataContract(Namespace = "lannoto-wan-protocol", Name = "authentication-result")]
    public class AuthenticationResult
    {
        [DataMember(Name = "authenticated")]
        public bool Authenticated { get; set; }

        [DataMember(Name = "token")]
        public string Token { get; set; }

        [DataMember( Name = "userAccountId" )]
        public string UserAccountId { get; set; }

        /// <summary>
        /// All parameters are optional, so a parameterless call gives an unauthenticated result
        /// whose token and account id are empty, not null.
        /// </summary>
        public AuthenticationResult(bool success = false, string token = "", string userAccountId = "")
        {
            Authenticated = success;
            Token = token;
            UserAccountId = userAccountId;
        }
    }
}
