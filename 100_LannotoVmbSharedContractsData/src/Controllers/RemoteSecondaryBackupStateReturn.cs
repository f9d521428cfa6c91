/*
 * Pairs a remote secondary backup state with an error flag, message and exception details. The
 * members are public fields marked DataMember, which the data contract serializer writes and reads
 * just as it would properties.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    [DataContract]
    public class RemoteSecondaryBackupStateReturn
    {
        [DataMember]
        public bool IsErrorInfo;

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
}
