using System;
using System.Runtime.Serialization;
using Lannoto.Common.Backup;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments
{
    /// <summary>
    /// Sent to open a session; the constructor fills in the credentials and session type.
    /// </summary>
    [DataContract]
    public class SessionDetails
    {
        [DataMember]
        public AccountDetails AccountDetails { get; set; }

        /// <summary>
        /// Deprecated - the backup agent no longer pipes jobs to the offsite server, it polls for pending jobs.
        /// </summary>
        [DataMember]
        public Job PendingJob { get; set; }
        /// <summary>
        /// If this is never set it holds default(DateTime).
        /// </summary>
        [DataMember]
        public DateTime JobFirstAttempt { get; set; }

        /// <summary>
        /// The type of the job the PendingJob (if above != null) is for. Optional.
        /// </summary>
        [DataMember]
        public SessionType SessionType { get; set; }

        /// <summary>
        /// Indicates to the remote endpoint what our protocol versions are. This can be queried afterwards
        /// to see if the remote endpoint supports a set of protocols this client needs.
        /// </summary>
        [DataMember]
        public ProductProtocolVersion ClientProtocolVersion { get; set; }

        /// <summary>
        /// A new AccountDetails is built from the two strings, so AccountDetails is never null
        /// after construction.
        /// </summary>
        public SessionDetails(SessionType sessionType, string userName, string password)
        {
            this.SessionType = sessionType;
            this.AccountDetails = new AccountDetails(userName, password);
        }
    }
}
