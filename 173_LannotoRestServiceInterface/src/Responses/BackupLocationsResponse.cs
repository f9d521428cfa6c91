namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response which encapsulates a list of backup locations.
    /// </summary>
    [DataContract]
    public class BackupLocationsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the backup locations.
        /// </summary>
        /// <value>
        /// The BackupLocationsResponse.
        /// </value>
        [DataMember]
        public List<BackupLocation> BackupLocations { get; set; }
    }
}
