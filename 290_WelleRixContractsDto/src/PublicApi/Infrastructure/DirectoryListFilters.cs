/*
 * Request to list one directory through an agent, tied to a sender and an instruction id, with an
 * option to skip hidden or system entries.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class DirectoryListFilters
    {
        /// <summary>
        /// Required rejects null, empty or whitespace-only strings for the sender, the agent, the
        /// path and the instruction id.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.DataAnnotations.Required]
        public string SenderId { get; set; }
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.DataAnnotations.Required]
        public string AgentId { get; set; }
        /// <summary>
        /// HostId is the only identifier without Required, so it may be omitted.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public string HostId { get; set; }
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.DataAnnotations.Required]
        public string DirectoryPath { get; set; }
        /// <summary>
        /// Defaults to false when it is not sent.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool IgnoreHiddenOrSystem { get; set; }
        [System.Runtime.Serialization.DataMember]
        [System.ComponentModel.DataAnnotations.Required]
        public string InstructionId { get; set; }
    }
}
