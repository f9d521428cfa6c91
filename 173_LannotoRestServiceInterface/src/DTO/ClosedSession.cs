namespace Lannoto.RestService.Interface.DTO
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the ClosedSession; a DTO containing all the data identifying a closed session.
    /// </summary>
    [DataContract]
    public class ClosedSession
    {
        /// <summary>
        /// Gets or sets the session token.
        /// </summary>
        /// <value>
        /// The token of the closed session.
        /// </value>
        [DataMember]
        public string SessionToken { get; set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>
        /// The IP address of the machine which opened the session.
        /// </value>
        [DataMember]
        public string Address { get; set; }
    }
}
