/*
 * Serializable holder for a version string and a list of realm mappings. LogTo writes the version,
 * the mapping count (or "<null>"), then each mapping's own log output in list order.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Providers.Deduplication.Service
{
    [Serializable]
    [DataContract]
    public class MappingDetails : ILoggable
    {
        [DataMember]
        public String Version { get; set; }

        [DataMember]
        public List<RealmMapping> RealmMappings { get; set; }

        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tVersion:   " + this.Version);
            builder.AppendLine("\tRealmMappings:   " + (this.RealmMappings?.Count.ToString() ?? "<null>"));
            // The null-conditional comparison is false for a null list, so the loop is skipped.
            if (this.RealmMappings?.Count > 0)
            {
                foreach (var item in this.RealmMappings)
                {
                    item.LogTo(builder);
                }
            }
        }

    }
}
