/*
 * Reports an agent synchronisation error as an id paired with an AgentSyncErrorType value.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.AgentApi.SyncError
{
    [DataContract]
    public class AgentSyncErrorInformation
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public AgentSyncErrorType AgentSyncErrorType { get; set; }
    }
}
