/*
 * Paged form of the restorable brief reply. On top of the inherited datastore and infrastructure
 * lists, it adds paged per-VM restore detail briefs and, for each cluster VM identifier, a list of
 * backup version nodes.
 */
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.InstructionResponses
{
    [Serializable]
    [DataContract]
    public class PagedRestorableBriefResponse : RestorableBriefResponseBase
    {
        public PagedRestorableBriefResponse():base()
        {
            // All four lists, including the two inherited ones, start empty, so a new reply
            // serializes empty collections instead of nulls.
            RestorableBriefList = new List<PagedVirtualMachineRestoreDetailsBrief>();
            Datastores = new List<KeyValuePair<string, List<string>>>();
            Infrastructure = new List<Node>();
            VersionDays = new List<KeyValuePair<ClusterVmIdentifierBrief, List<BackupVersionNode>>>();
        }

        [DataMember]
        public List<PagedVirtualMachineRestoreDetailsBrief> RestorableBriefList { get; set; }

        [DataMember]
        public List<KeyValuePair<ClusterVmIdentifierBrief, List<BackupVersionNode>>> VersionDays { get; set; }
    }
}
