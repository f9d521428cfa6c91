/*
 * Requests restorable versions from a backup location rather than from configured machines. Here
 * Limit and Skip are both nullable, so either can be left out, unlike the configured request,
 * where Limit is a plain int.
 */
using WelleRix.Contracts.Dto.PublicApi.BackupLocation;
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class RequestUnConfiguredRestorableVersionBrief
    {
        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }

        [DataMember]
        public DateTime? StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        [DataMember]
        public int? Limit { get; set; }

        [DataMember]
        public int? Skip { get; set; }
    }
}
