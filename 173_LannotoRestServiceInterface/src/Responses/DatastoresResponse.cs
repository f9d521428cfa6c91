namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines the response that represents a list with the names of the datastores of all the connected hypervisors.
    /// </summary>
    [DataContract]
    public class DatastoresResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the datastores of all the connected hypervisors.
        /// </summary>
        /// <value>
        /// The DatastoresResponse.
        /// </value>
        [DataMember]
        public List<string> Datastores { get; set; }
    }
}
