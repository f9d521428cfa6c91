/*
 * Extends VirtualMachineRestoreDetailsBrief with paging data: a flag that says whether more
 * versions follow, and a list of version days as DateTime values.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    public class PagedVirtualMachineRestoreDetailsBrief : VirtualMachineRestoreDetailsBrief
    {
        [DataMember]
        public bool HasMoreVersions { get; set; }

        [DataMember]
        public List<DateTime> VersionDays { get; set; }
    }
}
