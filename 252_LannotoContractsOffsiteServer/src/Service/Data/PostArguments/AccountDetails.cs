/*
 * Holds a username and password pair as serialized request data. The only constructor requires
 * both values.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    [DataContract]
    public class AccountDetails
    {
        public AccountDetails(string userName, string password)
        {
            Username = userName;
            Password = password;
        }

        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
    }
}
