/*
 * Serializable envelope for a long-poll reply that can carry a mailbox tree result, a mail list
 * result, or both, stamped when created. ExchangeEmailResult pairs a mail list with a
 * SimpleResponse, as ExchangeMailboxResult does for tree nodes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class ExchangeLongPollResult
    {
        /// <summary>
        /// The stamp uses local time and the current culture: the short date, then " at ", then the
        /// long time.
        /// </summary>
        public ExchangeLongPollResult()
        {
            Timestamp = DateTime.Now.ToShortDateString() + " at " + DateTime.Now.ToLongTimeString();
        }

        [DataMember]
        public string Timestamp { get; set; }

        [DataMember]
        public ExchangeMailboxResult ExchangeMailboxResult { get; set; }

        [DataMember]
        public ExchangeEmailResult ExchangeEmailResult { get; set; }
    }

    [DataContract]
    public class ExchangeEmailResult
    {
        [DataMember]
        public List<ExchangeEmailPreviewBrief> Emails { get; set; }

        [DataMember]
        public SimpleResponse SimpleResponse { get; set; }
    }
}
