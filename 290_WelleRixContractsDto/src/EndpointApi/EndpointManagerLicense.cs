using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    /// <summary>
    /// The licence key of an endpoint manager, with its default customer.
    /// </summary>
    [DataContract]
    public class EndpointManagerLicense
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string DefaultCustomerEntityId { get; set; }
    }
}
