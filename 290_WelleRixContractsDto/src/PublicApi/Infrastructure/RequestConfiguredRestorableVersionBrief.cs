/*
 * Requests restorable versions for a list of configured virtual machines. It takes optional start
 * and end dates, an int Limit that reads 0 when omitted, and a nullable Skip for paging.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class RequestConfiguredRestorableVersionBrief
    {
        [DataMember]
        public List<VirtualMachineBrief> VirtualMachines { get; set; }

        [DataMember]
        public DateTime? StartDate { get; set; }

        [DataMember]
        public DateTime? EndDate { get; set; }

        [DataMember]
        public int Limit { get; set; }

        [DataMember]
        public int? Skip { get; set; }
    }
}
