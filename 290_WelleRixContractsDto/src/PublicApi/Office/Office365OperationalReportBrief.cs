/*
 * Operational report for one tenant, split into a list of per-user entries and a list of per-group
 * entries, each carrying backup-state blocks.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office
{
    [DataContract]
    public class Office365OperationalReportBrief
    {
        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public List<UserOperationalReportBrief> UsersOperationalReport { get; set; }

        [DataMember]
        public List<GroupOperationalReportBrief> GroupsOperationalReport { get; set; }
    }
}
