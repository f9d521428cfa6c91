/*
 * Return record holding the remote rebuild state and an error message as public data contract
 * fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [DataContract]
    public class RemoteSecondaryBackupRebuildProgressReturn
    {
        [DataMember]
        public string ErrorMessage;
        [DataMember]
        public RemoteSecondaryRebuildState RemoteRebuildState;
    }
}
