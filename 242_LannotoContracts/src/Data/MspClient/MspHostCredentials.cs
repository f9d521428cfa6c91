/*
 * Data contract that holds domain, user name and password as plain strings. Every member is marked
 * DataMember, so the password is serialized along with the others.
 */
namespace Lannoto.Contracts.Data.MspClient
{
    using System.Runtime.Serialization;


    [DataContract]
    public class MspHostCredentials
    {
        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }
    }
}
