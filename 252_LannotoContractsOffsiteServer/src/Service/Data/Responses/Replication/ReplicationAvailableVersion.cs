/*
 * Describes one version available on the server: its timestamp, whether it is a milestone, and
 * whether it is crash consistent.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationAvailableVersion
    {
        /// <summary>
        /// A public field rather than a property, but it is still serialized.
        /// </summary>
        [DataMember]
        public DateTime VersionTimestamp;

        [DataMember]
        public bool IsMilestone { get; set; }

        [DataMember]
        public bool IsCrashConsistent { get; set; }
    }
}
