/*
 * Result of a data verification job: a count of failed blocks, zero unless set, and the detailed
 * verification results, null until assigned.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;

namespace Lannoto.Contracts.Data.Jobs.OperationResults
{
    [DataContract]
    public class DataVerificationOperationResult : BaseOperationResult
    {
        [DataMember]
        public int TotalFailedBlocks { get; set; }

        [DataMember]
        public DataVerificationResults DataVerificationResults { get; set; }
    }
}
