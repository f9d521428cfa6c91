/*
 * Bundles a storage report filter with a list of IP addresses allowed to use the saved report.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Billing
{
    [DataContract]
    public class StorageReportSaveSettingsBrief
    {
        /// <summary>
        /// IsRequired makes deserialization fail when this member is missing from the payload.
        /// </summary>
        [DataMember(IsRequired = true)]
        public StorageReportFilter StorageReportFilter { get; set; }
        [DataMember(IsRequired = true)]
        public List<string> WhiteListedIps { get; set; }
    }
}
