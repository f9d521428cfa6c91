using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.V4Migration
{
    /// <summary>
    /// Conversion Report Item
    /// </summary>
    [DataContract]
    public class ConversionReportItem
    {
        /// <summary>
        /// VM Guid
        /// </summary>
        [DataMember]
        public string VmGuid { get; set; }

        /// <summary>
        /// VM Name
        /// </summary>
        [DataMember]
        public string VmName { get; set; }

        /// <summary>
        /// Error message - if exists
        /// </summary>
        [DataMember]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Directory where backup file is stored
        /// </summary>
        [DataMember]
        public string Directory { get; set; }

        /// <summary>
        /// 0 Profile Folder
        /// 1 Local Backup
        /// 2 Offsite Backup
        /// 3 Others
        /// </summary>
        [DataMember]
        public ConversionStage ConversionStage { get; set; }

        /// <summary>
        /// 0 - Pending
        /// 1 - Processing
        /// 2 - Successful
        /// 3 - Failed
        /// </summary>
        [DataMember]
        public ConversionStatus ConversionStatus { get; set; }

        /// <summary>
        /// Time at which the conversion was attempted
        /// </summary>
        [DataMember]
        public DateTime ConversionAttemptTime { get; set; }
    }
}
