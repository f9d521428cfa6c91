/*
 * Bundles a usage report filter with allowed IP addresses, and deserialization fails if either
 * member is missing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [Serializable]
    [DataContract]
    public class UsageReportSaveSettingsBrief
    {
        [DataMember(IsRequired = true)]
        public UsageReportFilter UsageReportFilter { get; set; }
        [DataMember(IsRequired = true)]
        public List<string> WhiteListedIps { get; set; }
    }
}
