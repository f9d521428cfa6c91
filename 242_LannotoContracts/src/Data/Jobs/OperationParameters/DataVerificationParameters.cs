/*
 * Input for a data verification job: a selector for what to verify, the verification mode, whether
 * the run is remote or was manually aborted, and a root folder name.
 */
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class DataVerificationParameters : BaseOperationParameters
    {
        [DataMember]
        public DataVerificationSelector DataVerificationSelector;

        [DataMember]
        public bool Remote;

        [DataMember]
        public DataVerificationMode DataVerificationType;

        [DataMember]
        public bool ManualAbort;

        [DataMember]
        public string RootFolderName { get; set; }
    }
}
