using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    /// <summary>
    /// An endpoint agent as registered by the console, with its customer and group label.
    /// </summary>
    [DataContract]
    public class EndpointAgentDetails
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string CustomerEntityId { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string GroupLabelId { get; set; }
    }
}
