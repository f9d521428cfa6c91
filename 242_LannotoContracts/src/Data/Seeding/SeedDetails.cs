/*
 * Records a seed details format version and an optional dedup flag, and renders both into a
 * property dictionary for tracing.
 */
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Contracts.Data.Seeding
{
    [DataContract]
    public class SeedDetails : IRenderableAsProperties
    {
        /// <summary>
        /// The seed details format this build writes.
        /// </summary>
        public const int FORMAT_VERSION = 1;

        [DataMember]
        public int Version { get; private set; }
        [DataMember]
        public bool? DedupEnabled { get; private set; }

        /// <summary>
        /// The caller picks the version; the constructor stores any value, including one other than
        /// FORMAT_VERSION.
        /// </summary>
        public SeedDetails(int version, bool? dedupEnabled)
        {
            Version = version;
            DedupEnabled = dedupEnabled;
        }

        public void RenderTo(System.Collections.Generic.IDictionary<string, object> props)
        {
            // Assigning through the indexer overwrites existing keys with these names, and a null
            // DedupEnabled is stored as null.
            props[nameof(Version)] = Version;
            props[nameof(DedupEnabled)] = DedupEnabled;
        }
    }
}
