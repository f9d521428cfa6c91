/*
 * Chart row for one replication job run of a virtual machine. It adds the job id, the operation
 * and sub-operation kinds, the result and the UTC start time to the location, host and VM fields
 * it inherits from BaseChart.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Data.Charts
{
    [DataContract]
    public class ReplicationHistoryChart : BaseChart
    {
        [DataMember] public string VirtualMachineDbId { get; set; }

        [DataMember] public string JobId { get; set; }

        [DataMember] public JobOperationType OperationType { get; set; }

        [DataMember] public JobSubOperationType SubOperationType { get; set; }

        [DataMember] public BaseResult JobResult { get; set; }

        [DataMember] public DateTime TimeStartedUtc { get; set; }
    }
}
