namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates the response of retrieving a list of backup operation details from the server.
    /// </summary>
    [DataContract]
    public class OperationBackupDetailsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the backup reports.
        /// </summary>
        /// <value>
        /// The BackupReports.
        /// </value>
        [DataMember]
        public List<OperationBackupDetails> BackupReports { get; set; }
    }
}
