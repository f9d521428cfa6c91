/*
 * Reports a replication session's status after an end-session call. IsSessionEnded treats only
 * Aborted, Error and Success as final.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationEndSessionResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        /// <summary>
        /// Any exception marks the status as Error.
        /// </summary>
        public ReplicationEndSessionResponse(Exception ex) : base(ex)
        {
            Status = ReplicationSessionStatus.Error;
        }

        public ReplicationEndSessionResponse(ReplicationSessionStatus status)
        {
            // Rejects numeric values that have no name in the enum, such as an arbitrary integer
            // cast to ReplicationSessionStatus.
            if (!Enum.IsDefined(typeof (ReplicationSessionStatus), status))
            {
                throw new ArgumentOutOfRangeException("status");
            }
            Status = status;
        }

        public ReplicationEndSessionResponse()
        {
            
        }

        [DataMember]
        public ReplicationSessionStatus Status { get; set; }

        public bool IsSessionEnded
        {
            // Any status other than these three, including the default value, counts as not ended.
            get { return Status == ReplicationSessionStatus.Aborted || Status == ReplicationSessionStatus.Error || Status == ReplicationSessionStatus.Success; }
        }

        public static ReplicationEndSessionResponse GetAbortWithError(Exception ex)
        {
            // The object initializer runs after the exception constructor, so Error is overwritten
            // with Aborted while the base error data is kept.
            return new ReplicationEndSessionResponse(ex) {Status = ReplicationSessionStatus.Aborted};
        }
    }
}
