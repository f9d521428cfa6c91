/*
 * Progress report for importing a replication seed: a progress code, a current/total count and an
 * optional error.
 */
using Lannoto.Contracts.Data.Messages;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [DataContract]
    public class RemoteSecondaryReplicationSeedImportProgressReturn
    {
        /// <summary>
        /// Starts true, so a reply that never sets it reads as finished.
        /// </summary>
        [DataMember]
        public bool Finished = true;
        [DataMember]
        public ErrorMessage ErrorMessage;
        [DataMember]
        public string ProgressCode;
        [DataMember]
        public long ProgressCurrent;
        [DataMember]
        public long ProgressTotal;
    }
}
