/*
 * One entry of operation history. It holds the job and source identifiers, the operation's time,
 * duration, type, result, location and error, and the machine and host names. Unlike the long size
 * fields on the backup details record, TransferSize here is a string, so whoever fills it decides
 * its unit and format.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    public class OperationHistoryDetails
    {
        #region Members
        [DataMember]
        public string JobId { get; set; }
        [DataMember]
        public string SourceHostId { get; set; }
        [DataMember]
        public string SourceVirtualMachineDbId { get; set; }
        [DataMember]
        public string OperationTime { get; set; }
        [DataMember]
        public long Duration { get; set; }
        [DataMember]
        public string Result { get; set; }
        [DataMember]
        public string Location { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string Error { get; set; }
        [DataMember]
        public string OperationType { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string TransferSize { get; set; }
        #endregion
    }
}
