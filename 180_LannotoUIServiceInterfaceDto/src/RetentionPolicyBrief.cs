/*
 * Describes a retention policy: identifier, day count, label, duration and extension strings,
 * editing flags and the virtual machines assigned to it.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class RetentionPolicyBrief
    {
        [DataMember]
        public string RetentionIdentifier { get; set; }

        /// <summary>
        /// RetentionDays is an int, while RetentionDuration and RetentionExtension are strings;
        /// this class does not derive one from another.
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }

        [DataMember]
        public string RetentionLabel { get; set; }

        [DataMember]
        public string RetentionDuration { get; set; }

        [DataMember]
        public string RetentionExtension { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool FilteredOut { get; set; }

        [DataMember]
        public bool MarkedForUnassignment { get; set; }

        [DataMember]
        public bool MarkedForEdit { get; set; }

        /// <summary>
        /// A public field whose empty list exists only for instances built in code. Deserialized
        /// objects hold what arrived on the wire.
        /// </summary>
        [DataMember]
        public List<SummaryVirtualMachineBrief> VirtualMachines = new List<SummaryVirtualMachineBrief>();
    }
}
