/*
 * Describes a chart query: it filters by backup location, cluster, host and virtual machine ids,
 * plus a date range held as strings.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class ChartQueryBrief
    {
        [DataMember]
        public List<string> BackupLocationIds { get; set; }

        [DataMember]
        public List<string> ClusterIds { get; set; }

        [DataMember]
        public List<string> HostIds { get; set; }

        [DataMember]
        public List<string> VirtualMachineIds { get; set; }

        [DataMember]
        public string DateFrom { get; set; }

        [DataMember]
        public string DateTo { get; set; }

        /// <summary>
        /// All four id lists start empty, so callers can add ids without null checks, and an
        /// unfilled filter is an empty list rather than null.
        /// </summary>
        public ChartQueryBrief()
        {
            this.BackupLocationIds = new List<string>();
            this.ClusterIds = new List<string>();
            this.HostIds = new List<string>();
            this.VirtualMachineIds = new List<string>();
        }
    }
}
