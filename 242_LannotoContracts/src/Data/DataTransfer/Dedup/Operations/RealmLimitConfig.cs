/*
 * Holds two bloat thresholds for a dedup realm, one logged as bytes and one as entities. Clone
 * returns a new instance with both values copied, and ToString prints them as bytes:N entities:M.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public class RealmLimitConfig : ICloneable
    {
        [DataMember]
        public long DedupRealmBloatedThreshold;
        
        [DataMember]
        public long DedupRealmBloatedThresholdEntities;

        public object Clone()
        {
            return new RealmLimitConfig()
            {
                DedupRealmBloatedThreshold = this.DedupRealmBloatedThreshold,
                DedupRealmBloatedThresholdEntities = this.DedupRealmBloatedThresholdEntities
            };
        }

        public override string ToString() {
          return string.Format("bytes:{0} entities:{1}", DedupRealmBloatedThreshold, DedupRealmBloatedThresholdEntities);
        }
    }
}
