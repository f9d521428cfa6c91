/*
 * Reports whether one instruction sent to one agent succeeded, keyed by the agent id and the
 * instruction id.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class AgentUpdateResponseBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string AgentId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string InstructionId { get; set; }
        /// <summary>
        /// Defaults to false, so a response built without setting it reads as a failure.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool Success { get; set; }
    }
}
