namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    using System.Runtime.Serialization;

    /// <summary>
    ///     Details of how to connect to a CMC host
    /// </summary>
    [DataContract]
    public class CmcConnection
    {
        /// <summary>
        ///     The connection type.  Must match the CmcConnectionType class.
        /// </summary>
        [DataMember]
        public int Type { get; set; }

        /// <summary>
        ///     The address of the server to connect to
        /// </summary>
        [DataMember]
        public string ServerAddress { get; set; }

        /// <summary>
        ///     The server port to connect to
        /// </summary>
        [DataMember]
        public int ServerPort { get; set; }

        /// <summary>
        ///     Whether or not to use integrated Windows security to authenticate
        /// </summary>
        [DataMember]
        public bool UseIntegratedWindowsSecurity { get; set; }

        /// <summary>
        ///     The Windows domain to use
        /// </summary>
        [DataMember]
        public string Domain { get; set; }

        /// <summary>
        ///     The username (if not using integrated security)
        /// </summary>
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        ///     The password (if not using integrated security)
        /// </summary>
        [DataMember]
        public string Password { get; set; }

        /// <summary>
        ///     The session token for the connection (from CMC)
        /// </summary>
        [DataMember]
        public string SessionToken { get; set; }
    }
}
