/*
 * Names an entity and the email address tied to its upcoming invoice.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class UpcomingInvoiceBrief
    {
        [DataMember]
        public string EntityId { get; set; }
        [DataMember]
        public string Email { get; set; }
    }
}
