/*
 * Holds the settings for reaching a server as a serializable data contract: identity tokens,
 * account and user names, the server's address, port and channel name, a domain, a password and
 * four timeouts. ToString renders these as a readable multi-line dump.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Under DataContract, only properties marked DataMember are serialized; every property here
    /// carries it.
    /// </summary>
    [DataContract]
    public class ConnectionDetail
    {
        [DataMember]
        public string SessionToken { get; set; }

        [DataMember]
        public string AuthToken { get; set; }

        [DataMember]
        public string UserAccountId { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        /// <summary>
        /// The port is kept as text, and nothing here checks or parses it.
        /// </summary>
        [DataMember]
        public string ServerPort { get; set; }

        [DataMember]
        public string ServerWcfChannelName { get; set; }

        [DataMember]
        public string OtherRegisteredLocation { get; set; }

        [DataMember]
        public string Domain { get; set; }

        [DataMember]
        public string UserName { get; set; }

        /// <summary>
        /// The password is still serialized with the other members; only ToString leaves it out.
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        /// An unset TimeSpan is zero and prints as 00:00:00.
        /// </summary>
        [DataMember]
        public TimeSpan OpenTimeout { get; set; }

        [DataMember]
        public TimeSpan CloseTimeout { get; set; }

        [DataMember]
        public TimeSpan SendTimeout { get; set; }

        [DataMember]
        public TimeSpan ReceiveTimeout { get; set; }


        /// <summary>
        /// Password is left out of the dump, while both tokens are masked. Any failure returns a
        /// message instead of throwing.
        /// </summary>
        public override string ToString()
        {
            string s = "--- ConnectionDetail ---\r\n\r\n";

            try
            {
                // The mask shows whether a token is set without showing its value: null or ""
                // prints nothing, anything else prints "****".
                s += "SessionToken = " + (string.IsNullOrEmpty(SessionToken) ? "" : "****") + "\r\n";
                s += "AuthToken = " + (string.IsNullOrEmpty(AuthToken) ? "" : "****") + "\r\n";
                // A null property concatenates as empty text, so its line ends after "= ".
                s += "UserAccountId = " + UserAccountId + "\r\n";
                s += "ServerAddress = " + ServerAddress + "\r\n";
                s += "ServerPort = " + ServerPort + "\r\n";
                s += "ServerWcfChannelName = " + ServerWcfChannelName + "\r\n";
                s += "OtherRegisteredLocation = " + OtherRegisteredLocation + "\r\n";
                s += "Domain = " + Domain + "\r\n";
                s += "UserName = " + UserName + "\r\n";
                s += "OpenTimeout = " + OpenTimeout.ToString() + "\r\n";
                s += "CloseTimeout = " + CloseTimeout.ToString() + "\r\n";
                s += "SendTimeout = " + SendTimeout.ToString() + "\r\n";
                s += "ReceiveTimeout = " + ReceiveTimeout.ToString() + "\r\n";
            }
            catch (Exception ex)
            {
                // Any text built before the failure is discarded.
                return "\r\nCannot convert ConnectionDetail to string: " + ex.Message;
            }

            // The trailing blank lines separate consecutive dumps in a log.
            return s + "\r\n\r\n";
        }
    }
}
