/*
 * Wraps a list of version summaries in one serializable reply.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReplicationVersionsBrief
    {
        /// <summary>
        /// Serialized under the lower-case name "versions", so the wire key differs from the
        /// property name.
        /// </summary>
        [DataMember(Name = "versions")]
        public List<ReplicationVersionDetailsBrief> Versions { get; set; }
    }
}
