/*
 * Return record for a remote secondary backup's state. It carries an error message and exception
 * details (translation, solution, URL and two flags) as public data contract fields.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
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
}
