/*
 * Data contract linking one job id to one snapshot request id, one pair per instance.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.VSS.Repo
{
    [DataContract]
    public class SnapshotRequestJob
    {
        [DataMember]
        public string SnaphsotRequestId { get; set; }

        [DataMember]
        public string JobId { get; set; }
    }
}
