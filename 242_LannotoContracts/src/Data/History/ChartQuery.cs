/*
 * Filter for chart requests: optional sets of backup location, cluster, host and virtual machine
 * ids and editions, plus an optional date range.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.History
{
    [DataContract]
    public class ChartQuery
    {
        [DataMember]
        public IEnumerable<string> BackupLocationIds { get; set; }
        [DataMember]
        public IEnumerable<string> ClusterIds { get; set; }
        [DataMember]
        public IEnumerable<string> HostIds { get; set; }
        [DataMember]
        public IEnumerable<string> VirtualMachineIds { get; set; }
        [DataMember]
        public IEnumerable<Edition> Editions { get; set; }
        [DataMember]
        public DateTime? DateFrom { get; set; }
        [DataMember]
        public DateTime? DateTo { get; set; }

        /// <summary>
        /// Every filter starts null, which a caller can tell apart from an empty sequence.
        /// </summary>
        public ChartQuery()
        {
            BackupLocationIds = null;
            ClusterIds = null;
            HostIds = null;
            VirtualMachineIds = null;
            Editions = null;
            DateFrom = null;
            DateTo = null;
        }

        /// <summary>
        /// [EnumMember] puts both names into the data contract, so these values travel by name
        /// rather than by number.
        /// </summary>
        [DataContract]
        public enum Edition
        {
            [EnumMember]
            DeduplicationDisabled,
            [EnumMember]
            DeduplicationEnabled
        }
    }
}
