/*
 * Describes one billed object in an MPM usage report. It holds an id, display and description
 * text, and the Office365BillingReason that applies, all settable and serialized as a data
 * contract.
 */
using WelleRix.Contracts.Dto.Enums;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Billing
{
    [DataContract]
    [System.Serializable]
    public class MpmBillableObject
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public Office365BillingReason BillingReason { get; set; }
    }
}
