using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Billing
{
    /// <summary>
    /// Billing usage of one tenant.
    /// </summary>
    [DataContract]
    [Serializable]
    public class OfficeUsageReport
    {
        [DataMember]
        public string TenantId { get; set; }
    }
}
