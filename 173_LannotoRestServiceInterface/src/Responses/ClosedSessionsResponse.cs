namespace Lannoto.RestService.Interface.Responses
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Lannoto.RestService.Interface.DTO;

    /// <summary>
    /// Defines the response that represents a list of closed session.
    /// </summary>
    [DataContract]
    public class ClosedSessionsResponse : BaseResponse
    {
        /// <summary>
        /// Gets or sets the closed sessions.
        /// </summary>
        /// <value>
        /// The ClosedSessionsResponse.
        /// </value>
        [DataMember]
        public List<ClosedSession> ClosedSessions { get; set; }
    }
}
