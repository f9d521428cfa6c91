/*
 * Answers a request for available versions with an array of version entries, or with an error
 * through the base exception constructor.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Responses.Replication
{
    [DataContract]
    public class ReplicationGetAvailableVersionsResponse : Obs.SharedContracts.Service.Data.Responses.BaseResponse
    {
        public ReplicationGetAvailableVersionsResponse()
        {
        }

        public ReplicationGetAvailableVersionsResponse(Exception ex) : base(ex) {}

        /// <summary>
        /// Rejects a null array with ArgumentNullException and any null element with
        /// ArgumentException. An empty array is accepted and stored as given.
        /// </summary>
        public ReplicationGetAvailableVersionsResponse(ReplicationAvailableVersion[] versions)
        {
            if (versions == null)
            {
                throw new ArgumentNullException("versions");
            }

            if (versions.Any(x => x == null))
            {
                throw new ArgumentException("versions");
            }

            Versions = versions;
        }

        [DataMember]
        public ReplicationAvailableVersion[] Versions { get; set; }
    }
}
