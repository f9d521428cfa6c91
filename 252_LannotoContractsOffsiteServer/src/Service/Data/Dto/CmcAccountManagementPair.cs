/*
 * Pairs one account id with one customer id; CmcRegistrationBrief sends a list of these.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class CmcAccountManagementPair
    {
        [DataMember(Name = "accountId")]
        public string AccountId { get; set; }

        [DataMember(Name = "customerId")]
        public string CustomerId { get; set; }
    }
}
