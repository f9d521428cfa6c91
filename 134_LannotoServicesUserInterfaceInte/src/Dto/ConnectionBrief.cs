/*
 * Carries the settings for connecting to a server: type, address and port, integrated Windows
 * security or a domain with user name and password, remember flags, product version and a session
 * token.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ConnectionBrief
    {
        [DataMember]
        public int Type { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public int ServerPort { get; set; }

        [DataMember]
        public bool UseIntegratedWindowsSecurity { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool RememberSettings { get; set; }

        [DataMember]
        public string ProductVersion { get; set; }

        [DataMember]
        public string SessionToken
        {
            get; set;
        }

        /// <summary>
        /// The false initializer equals the bool default, so RememberMe is false whether the object
        /// is constructed or deserialized without this member.
        /// </summary>
        [DataMember]

        public bool RememberMe { get; set; } = false;
    }
}
