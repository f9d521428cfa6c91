/*
 * Holds the data a client posts to add one replication version. It carries the descriptors of the
 * transferred files, the version timestamp, milestone and application-consistent flags, and
 * optional guest OS restore and VM configuration strings, all serialized as data members.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
    [DataContract]
    public class AddReplicationVersionDetails
    {
        [DataMember]
        public ReplicationFileDescriptor[] FileDescriptors;

        [DataMember]
        public DateTime VersionTimeStamp { get; set; }

        [DataMember]
        public bool IsMilestone { get; set; }

        [DataMember]
        public bool IsApplicationConsistent {get; set;}

        [DataMember]
        public string GuestOsRestoreExtraInfo { get; set; }

        [DataMember]
        public string ConfigurationVersion { get; set; }

        [DataMember]
        public string VmConfiguration { get; set; }

        public AddReplicationVersionDetails()
        {
        }
    }
}
