/*
 * Describes one pending instruction for a host and an agent: its type, a resource code with lists
 * of parameter codes and values, and when it was created.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Instructions
{
    [System.Serializable]
    [System.Runtime.Serialization.DataContract]
    public class PendingInstructionBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string InstructionId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int InstructionType { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int InstructionResxCode { get; set; }
        /// <summary>
        /// The parameter codes and parameter values are two separate lists. This type does not
        /// check that they have the same length.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.Collections.Generic.List<string> InstructionResxParamCodes { get; set; }
        [System.Runtime.Serialization.DataMember]
        public System.Collections.Generic.List<string> InstructionResxParamValues { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string HostId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string AgentId { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public System.DateTime DateCreated { get; set; }
    }
}
