/*
 * Wire form of an install result that names the host by address rather than by node, with the same
 * outcome, error and callback token as the install event arguments. There is one constructor
 * without an error and one with an error, and the credentials are left out of serialization.
 */
namespace Lannoto.Contracts.Data.Installers
{
    using Messages;
    using System.Runtime.Serialization;
    using System.Security;

    [DataContract]
    public class InstallCompletedSerializable
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public bool Outcome { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// Details in human readable format.
        /// </summary>
        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public ErrorMessage Error { get; set; }

        [DataMember]
        public string CallbackToken { get; set; }

        /// <summary>
        /// The serializer ignores these three, so any deserialized instance has them all as null.
        /// </summary>
        [IgnoreDataMember]
        public string Domain { get; set; }
        
        [IgnoreDataMember]
        public string Username { get; set; }
        
        [IgnoreDataMember]
        public SecureString Password { get; set; }


        /// <summary>
        /// Details starts as an empty string, and Error stays null.
        /// </summary>
        public InstallCompletedSerializable(string hostAddress, bool outcome, string callbackToken, string hostId)
        {
            HostAddress = hostAddress;
            Outcome = outcome;
            Details = string.Empty;
            CallbackToken = callbackToken;
            this.HostId = hostId;
        }

        /// <summary>
        /// Error is set, but Details is left null rather than empty, so readers of Details must
        /// accept both null and empty.
        /// </summary>
        public InstallCompletedSerializable(string hostAddress, bool outcome, string callbackToken, string hostId, ErrorMessage errorMessage)
        {
            HostAddress = hostAddress;
            Outcome = outcome;
            Error = errorMessage;
            CallbackToken = callbackToken;
            this.HostId = hostId;
        }
    }
}
