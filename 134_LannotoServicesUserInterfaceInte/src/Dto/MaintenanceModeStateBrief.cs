/*
 * Describes a maintenance mode state as a plain serializable contract.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class MaintenanceModeStateBrief
    {
        /// <summary>
        /// Status, operation and trigger values are ints rather than enums, so any value passes
        /// through unchecked.
        /// </summary>
        [DataMember]
        public int MaintenanceStatus { get; set; }

        [DataMember]
        public int JobOperationType { get; set; }

        [DataMember]
        public bool Exclusive { get; set; }

        /// <summary>
        /// The allowed operation lists can be null as well as empty, since nothing initializes
        /// them.
        /// </summary>
        [DataMember]
        public List<int> AllowedOperations { get; set; }

        [DataMember]
        public List<int> AllowedSubOperations { get; set; }

        [DataMember]
        public int TriggerType { get; set; }
    }
}
