/*
 * Reply that pairs a progress object with a completed flag for retention state.
 */
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [DataContract]
    public class RemoteSecondaryRetentionStateReturn
    {
        [DataMember]
        public Vmb.SharedContracts.Data.Controllers.BaseProgressObject Progress { get; set; }

        [DataMember]
        public bool Completed { get; set; }
    }
}
