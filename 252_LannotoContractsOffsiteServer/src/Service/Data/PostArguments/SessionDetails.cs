/*
 * Serializable session request: the session type, the credentials wrapped in AccountDetails, an
 * optional pending job with its first attempt time, and the client protocol version.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    [DataContract]
    public class SessionDetails
    {
        /// <summary>
        /// Only the type and credentials are set here. PendingJob and ClientProtocolVersion stay
        /// null, and JobFirstAttempt stays DateTime.MinValue, until assigned.
        /// </summary>
        public SessionDetails(SessionType sessionType, string userName, string password)
        {
            this.SessionType = sessionType;
            this.AccountDetails = new AccountDetails(userName, password);
        }

        [DataMember]
        public AccountDetails AccountDetails { get; set; }

        [DataMember]
        public Job PendingJob { get; set; }

        [DataMember]
        public DateTime JobFirstAttempt { get; set; }

        [DataMember]
        public SessionType SessionType { get; set; }
        [DataMember]
        public ProductProtocolVersion ClientProtocolVersion { get; set; }
    }
}
