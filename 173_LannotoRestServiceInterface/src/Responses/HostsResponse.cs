namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates a list of Hosts.
    /// </summary>
    [DataContract]
    public class HostsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the hosts.
        /// </summary>
        /// <value>
        /// The Hosts.
        /// </value>
        [DataMember]
        public List<Host> Hosts { get; set; }
    }
}
