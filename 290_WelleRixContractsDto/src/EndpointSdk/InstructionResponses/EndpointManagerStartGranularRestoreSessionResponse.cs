/*
 * Response to starting a granular restore session, giving the session id, the realm id and the
 * session's status.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk.InstructionResponses
{
    [DataContract]
    public class EndpointManagerStartGranularRestoreSessionResponse
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public string RealmId { get; set; }

        [DataMember]
        public GranularRestoreSessionStatus SessionStatus { get; set; }
    }
}
