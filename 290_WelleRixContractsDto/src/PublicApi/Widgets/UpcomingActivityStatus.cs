/*
 * One upcoming activity row: the item's identifiers, name and structure node type, its next backup
 * time and a count attached to that time.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.PublicApi.Infrastructure;

namespace WelleRix.Contracts.Dto.PublicApi.Widgets
{
    [DataContract]
    public class UpcomingActivityStatus
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string AgentId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public StructureNodeType Type { get; set; }

        /// <summary>
        /// Non-nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime NextBackupTime { get; set; }

        [DataMember]
        public int NextBackupTimeCount { get; set; }
    }
}
