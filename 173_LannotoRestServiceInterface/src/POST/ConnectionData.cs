namespace Lannoto.RestService.Interface.POST
{
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the POST data needed to connect to the RestService.
    /// </summary>
    [DataContract]
    public class ConnectionData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConnectionData" /> class.
        /// </summary>
        public ConnectionData()
        {
            // With no address given, the client connects to the local machine on port 35107. The
            // port is kept as a string, so any parsing happens wherever it is used.
            this.ServerAddress = "LOCALHOST";
            this.ServerPort = "35107";
        }

        /// <summary>
        ///   Gets or sets the destination host address.
        /// </summary>
        /// <value>
        ///   The destination host address.
        /// </value>
        [DataMember]
        public string ServerAddress { get; set; }

        /// <summary>
        /// Gets or sets the (optional) destination port
        /// </summary>
        /// <value>
        /// The port on which Lannoto Rest service is running on the destination machine.
        /// </value>
        [DataMember]
        public string ServerPort { get; set; }

        /// <summary>
        /// Gets or sets the domain in which exists the user we are using to connect to this REST service.
        /// </summary>
        /// <value>
        /// The domain in which the used user resides.
        /// </value>
        [DataMember]
        public string Domain { get; set; }

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        /// <value>
        /// The name of the user under whose credentials we try to connect to this REST service.
        /// </value>
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        /// <value>
        /// The password of the user under whose credentials we try to connect to this REST service.
        /// </value>
        [DataMember]
        public string Password { get; set; }
    }
}
