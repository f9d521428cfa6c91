/*
 * Plain class without serialization attributes. It summarises four-eye approval per domain: domain
 * and tenant ids, an enabled flag, an approver flag and an approver count.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Office.FourEyeApprovalPolicy
{
    public class FourEyePolicyDetailsPerDomainBrief
    {
        public string DomainId { get; set; }
        public string DomainName { get; set; }
        public string TenantId { get; set; }
        public bool FourEyePolicyEnabled { get; set; }
        public bool IsFourEyeApprover { get; set; }
        public int ApproverCount { get; set; }
    }
}
