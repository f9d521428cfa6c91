/*
 * Collects sharing options: a share name, description and path, two separate credential sets and
 * an IP address. One set is Domain, Username and Password, and the other is AuthDomain,
 * AuthUsername and AuthPassword.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class SharingOptionsBrief
    {
        [DataMember]
        public string ShareName { get; set; }

        [DataMember]
        public string ShareDescription { get; set; }

        [DataMember]
        public string ShareAsPath { get; set; }

        /// <summary>
        /// This flag is false unless sent, and this class does not link it to the Domain, Username
        /// and Password members that follow.
        /// </summary>
        [DataMember]
        public bool CreateNewUserAccount { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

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
