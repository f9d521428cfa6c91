using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    /// <summary>
    /// Contact details and description for one error report, with the endpoint it is about.
    /// </summary>
    [DataContract]
    public class ErrorReportParameters
    {
        [DataMember]
        public EndpointIdentifier EndpointIdentifier { get; set; }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string EmailAddress { get; set; }

        [DataMember]
        public string PhoneNumber { get; set; }

        [DataMember]
        public string TicketNumber { get; set; }

        [DataMember]
        public string Description { get; set; }
    }
}
