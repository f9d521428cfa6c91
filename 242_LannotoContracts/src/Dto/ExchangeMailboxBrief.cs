/*
 * Serializable mailbox listing: tree nodes, a count of loaded mails and a long verification token,
 * none checked against the others.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeMailboxBrief
    {
        [DataMember]
        public long VerificationToken { get; set; }

        [DataMember]
        public int LoadedMailCount { get; set; }

        [DataMember]
        public List<ExchangeTreeNodeBrief> Items { get; set; }
    }
}
