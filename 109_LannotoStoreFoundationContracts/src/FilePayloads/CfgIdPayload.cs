/*
 * Extends the entity-and-timestamp payload with a configuration id that takes part in equality,
 * hashing and display.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// Payload of an entity's configuration file taken at a version.
    /// </summary>
    [DataContract]
    public class CfgIdPayload : EntityTimestampPayload
    {
        [DataMember]
        public string CfgId;

        public CfgIdPayload(EntityIdentifier entity, string cfgId, DateTime timestamp) : base(entity, timestamp)
        {
            // A null id becomes empty, so GetHashCode never calls into null and a null id equals
            // an empty one.
            CfgId = cfgId ?? string.Empty;
        }

        public override bool Equals(object obj)
        {
            var other = obj as CfgIdPayload;
            // The other object must itself be a CfgIdPayload, so a plain EntityTimestampPayload
            // never equals one when compared from this side.
            return other != null && base.Equals(other) && CfgId == other.CfgId;
        }

        public override int GetHashCode()
        {
            return (base.GetHashCode() * 31) ^ CfgId.GetHashCode();
        }

        public override string ToString()
        {
            return base.ToString() + ", CfgId: " + CfgId;
        }
    }
}
