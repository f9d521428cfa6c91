/*
 * Describes one node of an infrastructure tree, along with its opened, disabled and selected
 * state.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class InfrastructureNodeBrief
    {
        public InfrastructureNodeBrief()
        {
        }

        /// <summary>
        /// No member sets an explicit Name, so each one serializes under its lowercase property
        /// name exactly as written.
        /// </summary>
        [DataMember]
        public string id { get; set; }

        /// <summary>
        /// Holds the id of the parent node, so a flat list of nodes forms the tree through these
        /// references.
        /// </summary>
        [DataMember]
        public string parent { get; set; }

        [DataMember]
        public string text { get; set; }

        [DataMember]
        public string originalText { get; set; }

        [DataMember]
        public int platform { get; set; }

        [DataMember]
        public int nodeType { get; set; }

        [DataMember]
        public string icon { get; set; }

        [DataMember]
        public string virtualMachineSystemId { get; set; }

        [DataMember]
        public string clusterId { get; set; }

        [DataMember]
        public string hostId { get; set; }

        /// <summary>
        /// Not set by the empty constructor, so it is null until assigned.
        /// </summary>
        [DataMember]
        public InfrastructureNodeStateBrief state { get; set; }
    }

    [DataContract]
    public class InfrastructureNodeStateBrief
    {
        public InfrastructureNodeStateBrief()
        {
        }

        [DataMember]
        public bool opened { get; set; }

        [DataMember]
        public bool disabled { get; set; }

        [DataMember]
        public bool selected { get; set; }
    }
}
