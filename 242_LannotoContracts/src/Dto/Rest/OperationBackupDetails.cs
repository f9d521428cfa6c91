/*
 * Outcome of one backup run: when it ran, how long it took, its result, location and error text,
 * and several size figures. The sizes are longs, so values past the int range fit.
 * CompressionRatio is an int and so holds only whole numbers. Every numeric field is zero when
 * unset, so it cannot be told apart from a real zero.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class OperationBackupDetails
    {
        #region Members
        [DataMember]
        public string DateTime { get; set; }

        [DataMember]
        public long Duration { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string Error { get; set; }

        [DataMember]
        public int CompressionRatio { get; set; }

        [DataMember]
        public long LastTransferSizeCompressed { get; set; }

        [DataMember]
        public long LastTransferSizeUncompressed { get; set; }
        [DataMember]
        public long TotalBackupSizeCompressed { get; set; }
        [DataMember]
        public long OriginalVmSizeUncompressed { get; set; }
        [DataMember]
        public long SizeUsedForHistoryCompressed { get; set; }
        #endregion
    }
}
