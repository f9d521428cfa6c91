/*
 * Describes one replication version: an id, the version as a DateTime, a display label and whether
 * the version is application consistent.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReplicationVersionDetailsBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "version")]
        public DateTime Version { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "applicationConsistent")]
        public bool ApplicationConsistent { get; set; }
    }
}
