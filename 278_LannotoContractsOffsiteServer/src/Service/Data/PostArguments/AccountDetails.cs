/*
 * Username and password pair sent as a data contract; the constructor only copies both values and
 * checks neither, so either may be null.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    [DataContract]
    public class AccountDetails
    {
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        public AccountDetails(string userName, string password)
        {
            this.Username = userName;
            this.Password = password;
        }
    }
}
