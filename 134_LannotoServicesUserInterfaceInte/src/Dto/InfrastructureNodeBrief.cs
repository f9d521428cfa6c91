/*
 * Two data contracts describe one node of an infrastructure tree and its display state. The node
 * carries its own id, a parent reference, display and original text, an icon, integer platform and
 * node-type codes, and the ids of its virtual machine, cluster and host. It nests an
 * InfrastructureNodeStateBrief that holds three boolean flags.
 */
using System.Runtime.Serialization;

#region

#endregion

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class InfrastructureNodeBrief
    {
        /// <summary>
        /// These members are lower-case and DataMember gives no Name, so the same lower-case names
        /// appear in the serialized form.
        /// </summary>
        [DataMember]
        public string id { get; set; }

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

        [DataMember]
        public InfrastructureNodeStateBrief state { get; set; }
    }

    [DataContract]
    public class InfrastructureNodeStateBrief
    {
        [DataMember]
        public bool opened { get; set; }

        [DataMember]
        public bool disabled { get; set; }

        [DataMember]
        public bool selected { get; set; }
    }
}
