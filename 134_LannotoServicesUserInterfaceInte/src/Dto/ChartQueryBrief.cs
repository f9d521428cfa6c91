/*
 * Filters a chart request by backup locations, clusters, hosts, VMs and editions, plus a date
 * range; the code that consumes it decides how a null or empty list is read.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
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
        public List<int> Editions { get; set; }
               
        /// <summary>
        /// Both bounds are strings, so their format is set by whoever parses them.
        /// </summary>
        [DataMember]
        public string DateFrom { get; set; }
               
        [DataMember]
        public string DateTo { get; set; }
    }
}
