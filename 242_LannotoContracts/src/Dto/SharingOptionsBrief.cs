/*
 * Serializable options for a network share: name, description, path and an IP address. A flag says
 * whether to create a new user account, and that account's domain, username and password come with
 * it.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SharingOptionsBrief
    {
        [DataMember]
        public string ShareName { get; set; }
        [DataMember]
        public string ShareDescription { get; set; }
        [DataMember]
        public string ShareAsPath { get; set; }
        [DataMember]
        public bool CreateNewUserAccount { get; set; }
        [DataMember]
        public string Domain { get; set; }
        [DataMember]
        public string Username { get; set; }
        [DataMember]
        public string Password { get; set; }
        /// <summary>
        /// This is a second credential set, separate from Domain, Username and Password above,
        /// carried in its own three members.
        /// </summary>
        [DataMember]
        public string AuthDomain { get; set; }
        [DataMember]
        public string AuthUsername { get; set; }
        [DataMember]
        public string AuthPassword { get; set; }
        [DataMember]
        public string IpAddress { get; set; }
    }
}
