using Lannoto.Common.Tracing.Formatters;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts.OptionSupport
{
    /// <summary>
    /// Lists the PPF ids frozen for a single realm.
    /// </summary>
    [DataContract]
    public class FrozenPPFInfo : IRenderableAsProperties
    {
        /// <summary>
        /// The realm ID this set of frozen PPFs is for
        /// </summary>
        [DataMember]
        public Guid RealmId { get; set; }

        /// <summary>
        /// The PPF IDs frozen for this realm
        /// </summary>
        [DataMember]
        public IEnumerable<int> PPFIds { get; set; }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(RealmId)] = RealmId;
            // The sequence is stored as-is and is not copied, so a lazy sequence is enumerated by
            // whoever reads it.
            props[nameof(PPFIds)] = PPFIds;
        }
    }
}
