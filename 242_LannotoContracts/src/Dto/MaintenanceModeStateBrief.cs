/*
 * Reports a maintenance state as int codes, an exclusivity flag and the lists of operation and
 * sub-operation codes allowed during it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class MaintenanceModeStateBrief
    {
        [DataMember]
        public int MaintenanceStatus { get; set; }

        [DataMember]
        public int JobOperationType { get; set; }

        [DataMember]
        public bool Exclusive { get; set; }

        /// <summary>
        /// Neither list is initialized here, so either may be null.
        /// </summary>
        [DataMember]
        public List<int> AllowedOperations { get; set; }

        [DataMember]
        public List<int> AllowedSubOperations { get; set; }

        [DataMember]
        public int TriggerType { get; set; }
    }
}
