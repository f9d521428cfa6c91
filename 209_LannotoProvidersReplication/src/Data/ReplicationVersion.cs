/*
 * Immutable value describing one replication version point: a UTC timestamp, five state flags and
 * a configuration version string. Equals, GetHashCode and the operators compare all seven fields.
 * The configuration version is matched ordinally, without regard to case.
 */
using System;

namespace Lannoto.Providers.Replication.Data
{
    public struct ReplicationVersion : IEquatable<ReplicationVersion>
    {
        public readonly DateTime Version;
        public readonly bool Milestone;
        public readonly bool CrashConsistent;
        public readonly bool FullyCommitted;
        public readonly bool Locked;
        public readonly bool Deleted;
        public readonly string ConfigurationVersion;

        /// <summary>
        /// An unset (default) time, a non-Utc Kind or a null configuration version is rejected,
        /// while an empty string is accepted. The available argument is stored as FullyCommitted.
        /// </summary>
        public ReplicationVersion(DateTime version, bool milestone, bool crashConsistent, bool available, bool locked, bool deleted, string configurationVersion)
        {
            if (version == default(DateTime))
                throw new ArgumentNullException(nameof(version));
            if (version.Kind != DateTimeKind.Utc)
                throw new ArgumentException(nameof(version));
            if (configurationVersion == null)
                throw new ArgumentNullException(nameof(configurationVersion));

            Milestone = milestone;
            Version = version;
            CrashConsistent = crashConsistent;
            FullyCommitted = available;
            Locked = locked;
            Deleted = deleted;
            ConfigurationVersion = configurationVersion;
        }

        #region Implementation of IEquatable<ReplicationVersion>

        public override bool Equals(object obj)
        {
            return obj is ReplicationVersion && Equals((ReplicationVersion) obj);
        }

        public bool Equals(ReplicationVersion other)
        {
            return Version == other.Version && Milestone == other.Milestone && 
                   CrashConsistent == other.CrashConsistent  && FullyCommitted == other.FullyCommitted && 
                   Locked == other.Locked && Deleted == other.Deleted &&
                   string.Equals(ConfigurationVersion, other.ConfigurationVersion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Hashes ConfigurationVersion with the same OrdinalIgnoreCase rule that Equals uses, so
        /// "A1" and "a1" hash alike. A case-sensitive hash here would let two equal values fall
        /// into different buckets of a dictionary or set.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 875128963;
            hashCode = hashCode * -1521134295 + Version.GetHashCode();
            hashCode = hashCode * -1521134295 + Milestone.GetHashCode();
            hashCode = hashCode * -1521134295 + CrashConsistent.GetHashCode();
            hashCode = hashCode * -1521134295 + FullyCommitted.GetHashCode();
            hashCode = hashCode * -1521134295 + Locked.GetHashCode();
            hashCode = hashCode * -1521134295 + Deleted.GetHashCode();
            hashCode = hashCode * -1521134295 + StringComparer.OrdinalIgnoreCase.GetHashCode(ConfigurationVersion);
            return hashCode;
        }

        /// <summary>
        /// Both operators defer to Equals, so they follow its case-insensitive string rule.
        /// </summary>
        public static bool operator ==(ReplicationVersion version1, ReplicationVersion version2)
        {
            return version1.Equals(version2);
        }

        public static bool operator !=(ReplicationVersion version1, ReplicationVersion version2)
        {
            return !(version1 == version2);
        }

        #endregion
    }
}
