/*
 * Snapshot of one job: its operation and sub-operation names, a whole-number Percentage, whether
 * it can be aborted, and status and result text. BackupVersionTime is a string, so its date format
 * is set by whoever fills it.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class JobStatus
    {
        #region Members
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public string SubOperation { get; set; }

        [DataMember]
        public int Percentage { get; set; }

        [DataMember]
        public bool Abortable { get; set; }

        [DataMember]
        public string Status { get; set; }

        [DataMember]
        public string Result { get; set; }

        [DataMember]
        public string BackupVersionTime { get; set; }
        #endregion
    }
}
