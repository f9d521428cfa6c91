/*
 * Describes one backup version as a data contract, so only the [DataMember] properties below are
 * serialized. It has no behaviour. Every timestamp travels as a preformatted string, and codes
 * travel as plain ints.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class BackupVersionBrief
    {
       
        /// <summary>
        /// TimeStamp, FormattedTimeStamp, UtcTimeStamp and FileNameFriendlyTimeStamp are
        /// independent strings, and nothing here keeps them consistent, so whoever fills one must
        /// fill the others to match.
        /// </summary>
        [DataMember]
        public string TimeStamp { get; set; }
               
        [DataMember]
        public string FormattedTimeStamp { get; set; }

        [DataMember]
        public string UtcTimeStamp { get; set; }

        [DataMember]
        public int TimezoneOffset { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        /// <summary>
        /// Like Compression, EncryptionAlgo, ConsistencyType and CdpBackupHistoryType, this is a
        /// bare int code whose meaning is defined outside this class, so both ends must share the
        /// same mapping.
        /// </summary>
        [DataMember]
        public int VersionFormat { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string FileNameFriendlyTimeStamp { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string BackupIcon { get; set; }

        [DataMember]
        public string LocationIcon { get; set; }

        [DataMember]
        public string LocationDescription { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public string EcHash { get; set; }

        [DataMember]
        public string PreviousEcHash { get; set; }
               
        [DataMember]
        public string PreviousTimestamp { get; set; }

        [DataMember]
        public BackupLocationBrief BackupLocation { get; set; }

        [DataMember]
        public string SourcePath { get; set; }

        [DataMember]
        public string DedupServiceId { get; set; }

        [DataMember]
        public int Compression { get; set; }

        [DataMember]
        public int EncryptionAlgo { get; set; }

        [DataMember]
        public string KeyCheckValue { get; set; }

        [DataMember]
        public string EncodedPartition { get; set; }
              
        /// <summary>
        /// When the sender omits this member, deserialization leaves the list null rather than
        /// empty.
        /// </summary>
        [DataMember]
        public List<VersionRestoreDiskDetailsBrief> DiskDetails { get; set; }

        [DataMember]
        public int ConsistencyType { get; set; }

        [DataMember]
        public int CdpBackupHistoryType { get; set; }

        /// <summary>
        /// Holds text that was already serialized elsewhere; this contract passes it through
        /// unparsed.
        /// </summary>
        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }
    }
}
