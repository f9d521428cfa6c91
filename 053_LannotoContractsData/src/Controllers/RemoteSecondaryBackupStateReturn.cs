/*
 * Two reply contracts, each pairing an ErrorMessage with a state value: one for a remote secondary
 * backup, the other for its rebuild progress. Both use public fields, which the data contract
 * serializer handles the same way as properties.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers {
    [DataContract]
    public class RemoteSecondaryBackupStateReturn
    {
        [DataMember]
        public string ErrorMessage;
        [DataMember]
        public RemoteSecondaryBackupState State;
        [DataMember]
        public string ExceptionTranslation;
        [DataMember]
        public string ExceptionSolution;
        [DataMember]
        public string ExceptionUrl;
        [DataMember] 
        public bool ExceptionTs;
        [DataMember]
        public bool ExceptionShow;
    }

    [DataContract]
    public class RemoteSecondaryBackupRebuildProgressReturn
    {
        [DataMember]
        public string ErrorMessage;
        [DataMember]
        public RemoteSecondaryRebuildState RemoteRebuildState;
    }
}
