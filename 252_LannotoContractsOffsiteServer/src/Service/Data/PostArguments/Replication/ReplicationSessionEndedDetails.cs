/*
 * Reports how a client's replication session ended. It carries the client status plus an optional
 * error code and message.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
    [DataContract]
    public class ReplicationSessionEndedDetails
    {
        /// <summary>
        /// When only the status is given, the error code and message become empty strings rather
        /// than null.
        /// </summary>
        public ReplicationSessionEndedDetails(ReplicationClientStatus sessionEndedType, string errorCode="", string errorMessage="")
        {
            this.SessionEndedType = sessionEndedType;
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// The serializer uses this constructor; all three members keep their defaults, so both
        /// strings are null.
        /// </summary>
        public ReplicationSessionEndedDetails()
        {
        }

        [DataMember]
        public ReplicationClientStatus SessionEndedType { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }
}
