/*
 * Pairs a realm selector with the realm's Guid and an optional retention period, both serialized
 * as data members and rendered for logging before the inherited selector fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// RealmDetails - the realm selector of a realm together with its identifier and retention period.
    /// </summary>
    [DataContract]
    public class RealmDetails : RealmSelector
    {
        public RealmDetails()
        {
        }

        public RealmDetails(Guid realmId, RealmSelector realmSelector)
            : base(realmSelector)
        {
            RealmId = realmId;
        }

        [DataMember]
        public Guid RealmId;

        [DataMember]
        public TimeSpan? RetentionPeriod;

        public override void RenderTo(IDictionary<string, object> props)
        {
            // Add throws on a duplicate key, so these names must stay distinct from the ones the
            // base RenderTo adds afterwards.
            props.Add(nameof(RealmId), RealmId);
            props.Add(nameof(RetentionPeriod), RetentionPeriod);

            base.RenderTo(props);
        }
    }
}
