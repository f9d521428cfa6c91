using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class RetentionCleanupCutoff : IRenderableAsProperties
    {
        /// <summary>
        /// The datetime to treat as NOW (= CreationDateUtc + RetentionPeriod)
        /// </summary>
        [DataMember]
        public DateTime LinkSoloCutoff;

        /// <summary>
        /// The datetime to treat as NOW - RetentionPeriod.
        /// </summary>
        /// <param name="cutoff"></param>
        public RetentionCleanupCutoff(DateTime cutoff)
        {
            this.LinkSoloCutoff = cutoff;
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(LinkSoloCutoff)] = LinkSoloCutoff;
        }
    }
}
