/*
 * Request whose public abort field starts true.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    public class RemoteSecondaryReplicationSeedImportProgressRequest
    {
        [DataMember]
        public bool abort = true;
    }
}
