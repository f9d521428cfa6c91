namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates the response of retrieving a list of restore operation details from the server.
    /// </summary>
    [DataContract]
    public class OperationRestoreDetailsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the restore reports.
        /// </summary>
        /// <value>
        /// The RestoreReports.
        /// </value>
        [DataMember]
        public List<OperationRestoreDetails> RestoreReports { get; set; }
    }
}
