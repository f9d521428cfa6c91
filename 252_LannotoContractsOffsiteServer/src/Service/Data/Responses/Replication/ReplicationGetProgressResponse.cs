/*
 * Answers a progress query with an array of progress containers, or with an error through the base
 * exception constructor.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationGetProgressResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationGetProgressResponse()
        {
        }

        public ReplicationGetProgressResponse(Exception ex) : base(ex)
        {
        }

        /// <summary>
        /// Rejects a null array and any null element. An empty array is allowed.
        /// </summary>
        public ReplicationGetProgressResponse(ProgressContainer[] progress)
        {
            if (progress == null)
            {
                throw new ArgumentNullException("progress");
            }

            if (progress.Any(x => x == null))
            {
                throw new ArgumentException("progress");
            }

            Progress = progress;
        }

        [DataMember]
        public ProgressContainer[] Progress { get; set; }
    }
}
