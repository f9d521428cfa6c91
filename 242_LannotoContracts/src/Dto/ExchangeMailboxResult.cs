/*
 * Serializable reply carrying mailbox tree nodes together with a SimpleResponse, the same pairing
 * ExchangeEmailResult uses for mail lists.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]

    public class ExchangeMailboxResult
    {
        [DataMember]
        public List<ExchangeTreeNodeBrief> TreeNodes { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }
}
