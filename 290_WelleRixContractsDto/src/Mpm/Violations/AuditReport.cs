/*
 * Groups sites under one compliance policy into two lists, ThisMonth and Overdue;
 * FullAuditRequiredOwnerReport holds a list of these for each site owner.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Mpm.Policy;

namespace WelleRix.Contracts.Dto.Mpm.Violations
{
    [Serializable]
    [DataContract]
    public class AuditReport
    {
        [DataMember]
        public CompliancePolicy Policy { get; set; }
        [DataMember]
        public List<SiteDetails> ThisMonth { get; set; }
        [DataMember]
        public List<SiteDetails> Overdue { get; set; }
    }
}
