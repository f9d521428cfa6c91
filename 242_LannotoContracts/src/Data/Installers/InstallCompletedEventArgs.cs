/*
 * Event arguments that report the result of an install on one node. They carry whether it
 * succeeded, an optional error, and the callback token and host id that tie the result back to its
 * request. Only members marked DataMember are part of the contract.
 */
namespace Lannoto.Contracts.Data.Installers
{
    using Messages;
    using System;
    using System.Runtime.Serialization;
    using System.Security;

    [DataContract]
    public class InstallCompletedEventArgs : EventArgs
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string Node { get; set; }

        [DataMember]
        public bool Outcome { get; set; }

        [DataMember]
        public string Details { get; set; }

        [DataMember]
        public ErrorMessage Error { get; set; }

        [DataMember]
        public string CallbackToken { get; set; }

        /// <summary>
        /// Domain, Username and Password are left out of the contract, so after a serialized round
        /// trip they are null.
        /// </summary>
        [IgnoreDataMember]
        public string Domain { get; set; }

        [IgnoreDataMember]
        public string Username { get; set; }

        [IgnoreDataMember]
        public SecureString Password { get; set; }


        /// <summary>
        /// Details is not set here and stays null until someone assigns it.
        /// </summary>
        public InstallCompletedEventArgs(string node, bool outcome, ErrorMessage errorMessage, string callbackToken, string hostId)
        {
            Node = node;
            Outcome = outcome;
            Error = errorMessage;
            CallbackToken = callbackToken;
            this.HostId = hostId;
        }
    }
}
