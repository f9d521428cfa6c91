/*
 * Serializable data contract pairing an offsite location pool id with its label and a flag marking
 * it for offsite unassignment.
 */
namespace Lannoto.Services.UserInterface.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class OffsiteLocationPoolSummary
    {
        [DataMember]
        public string OffsiteLocationPoolId { get; set; }

        [DataMember]
        public string OffsiteLocationLabel { get; set; }

        [DataMember]
        public bool MarkedForOffsiteUnassignment { get; set; }
    }
}
