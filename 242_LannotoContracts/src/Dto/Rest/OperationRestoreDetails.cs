/*
 * Outcome of one restore run. It has the same time, duration, result, location and error fields as
 * the backup details record, plus a RestoreAsName string.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto.Rest
{
    [DataContract]
    public class OperationRestoreDetails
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
        public string RestoreAsName { get; set; }
        #endregion
    }
}
