using System;
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Utilities.DataSerializers;

namespace Lannoto.Services.Dedup
{
    using Constants = Lannoto.Contracts.Data.DataTransfer.Constants;

    /// <summary>
    /// Configuration values for the deduplication service
    /// </summary>
    [DataContract]
    public class DedupServiceOverrides : ILoggable
    {
        #region Public members
        /// <summary>
        /// The maximum amount of memory the container should use. This value should be kept CONSERVATIVE
        /// as it is very hard to estimate how much memory the container will use correctly.
        /// Rather than getting it wrong - just keep this somewhat conservative to be safe instead.
        /// Value is in MB.
        /// </summary>
        [DataMember]
        public long MaxMemory;

        /// <summary>
        /// Check container header dates
        /// </summary>
        [DataMember]
        public bool RebuildRequiredDatesCheck;

        /// <summary>
        /// The memory cap for the kill list
        /// </summary>
        [DataMember]
        public ulong KillListCapValue;

        /// <summary>
        /// The amount of time to wait before automatically timing out and shutting down when in consistent mode.
        /// </summary>
        [DataMember]
        public TimeSpan ConsistentServiceTimeout;

        /// <summary>
        /// The amount of time after an item is deleted, before it is purged
        /// </summary>         
        [DataMember]
        public TimeSpan ConsistentPurgeDeletedBlocksAfter;

        /// <summary>
        /// How long to wait to delete a file's locks, after a file's locks are flushed.
        /// </summary>
        [DataMember]
        public TimeSpan ConsistentPurgeFileLocksAfter;

        /// <summary>
        /// How often the PurgeFileLock timer fires.
        /// </summary>
        [DataMember]
        public TimeSpan ConsistentPurgeFileLocksTimerInterval;
        #endregion

        #region Constructors
        /// <inheritdoc />
        public DedupServiceOverrides()
        {
            // Constructor and deserialization share SetDefaults, so a fresh instance and one read
            // from a file start with the same TimeSpan values.
            SetDefaults();
        }

        private void SetDefaults()
        {
            ConsistentServiceTimeout = TimeSpan.FromMinutes(1);
            ConsistentPurgeDeletedBlocksAfter = TimeSpan.FromHours(12);
            ConsistentPurgeFileLocksAfter = TimeSpan.FromHours(48);
            ConsistentPurgeFileLocksTimerInterval = TimeSpan.FromHours(12);
        }

        /// <summary>
        /// Deserialises the config file into a new object and validates its values.
        /// Returns null if the file does not exist.
        /// </summary>
        /// <param name="path"></param>
        public static DedupServiceOverrides DeSerialize(string path)
        {
            // A missing file returns null rather than a default instance, so callers must handle
            // null.
            if (FileOp.Exists(path))
            {
                JsonSerializer serializer = new JsonSerializer();
                DedupServiceOverrides deSerialized = serializer.DeserializeFromDisk<DedupServiceOverrides>(path);
                // An out-of-range value throws here, so a bad file fails at load instead of being
                // used.
                deSerialized.CheckValid();
                return deSerialized;
            }
            return null;
        }
        #endregion

        #region Overrides
        /// <summary>
        /// DataContract deserialization does not run the constructor, so defaults are set here; any
        /// member absent from the JSON keeps the default rather than TimeSpan.Zero.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            SetDefaults();
        }

        private static void CheckValid(ref ulong value, string valueName, ulong defaultValue, ulong maxValue)
        {
            // Zero means unset and takes the default; with MaxMemory the default is also 0, so it
            // stays 0.
            if (value == 0) { value = defaultValue; }
            if ((ulong)value > maxValue)
            {
                throw new Exception($"ALTERR_DEDUPOVERRIDE_001|^|{valueName}|^|{value}");
            }
        }

        private static void CheckValid(ref long value, string valueName, long defaultValue, long maxValue)
        {
            if (value == 0) { value = defaultValue; }
            // Negative values are rejected even though the default is applied only for exactly
            // zero, e.g. -5 throws, 0 becomes the default.
            if (value < 0 || (long)value > maxValue)
            {
                throw new Exception($"ALTERR_DEDUPOVERRIDE_002|^|{valueName}|^|{value}");
            }
        }

        private static void CheckValidRange(ref TimeSpan value, string valueName, TimeSpan? minValue, TimeSpan? maxValue)
        {
            // A null bound skips that side of the check; unlike the numeric overloads, zero is not
            // replaced by a default and fails any minimum above zero.
            if (minValue != null && value < minValue)
            {
                throw new Exception($"ALTERR_DEDUPOVERRIDE_002|^|{valueName}|^|{value}");
            }
            if (maxValue != null && value > maxValue)
            {
                throw new Exception($"ALTERR_DEDUPOVERRIDE_002|^|{valueName}|^|{value}");
            }
        }


        internal void CheckValid()
        {
            CheckValid(ref MaxMemory, nameof(MaxMemory), 0, long.MaxValue);
            // With ulong.MaxValue as the limit only the zero-to-default substitution has effect.
            CheckValid(ref KillListCapValue, nameof(KillListCapValue), Constants.KillListCapValue, ulong.MaxValue);
            // Every TimeSpan must be at least one second, so zero or negative intervals read from
            // the file are rejected.
            CheckValidRange(ref ConsistentServiceTimeout, nameof(ConsistentServiceTimeout), TimeSpan.FromSeconds(1), TimeSpan.FromDays(30));
            CheckValidRange(ref ConsistentPurgeDeletedBlocksAfter, nameof(ConsistentPurgeDeletedBlocksAfter), TimeSpan.FromSeconds(1), TimeSpan.FromDays(366));
            CheckValidRange(ref ConsistentPurgeFileLocksAfter, nameof(ConsistentPurgeFileLocksAfter), TimeSpan.FromSeconds(1), TimeSpan.FromDays(366));
            // The timer interval is capped at 10 days, well below the 366-day limit on purge ages.
            CheckValidRange(ref ConsistentPurgeFileLocksTimerInterval, nameof(ConsistentPurgeFileLocksTimerInterval), TimeSpan.FromSeconds(1), TimeSpan.FromDays(10));
        }
        #endregion

        #region ILoggable Members
        /// <summary>
        /// Implementation of the interface
        /// </summary>
        /// <param name="builder">A string builder to log to.</param>
        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine("\tMaxMemory(MB):                         " + MaxMemory);
            builder.AppendLine("\tRebuildRequiredDatesCheck:             " + RebuildRequiredDatesCheck);
            builder.AppendLine("\tKillListCapValue:                      " + KillListCapValue);
            builder.AppendLine("\tConsistentServiceTimeout:              " + ConsistentServiceTimeout);
            builder.AppendLine("\tConsistentPurgeDeletedBlocksAfter:     " + ConsistentPurgeDeletedBlocksAfter);
            builder.AppendLine("\tConsistentPurgeFileLocksAfter:         " + ConsistentPurgeFileLocksAfter);
            builder.AppendLine("\tConsistentPurgeFileLocksTimerInterval: " + ConsistentPurgeFileLocksTimerInterval);
        }
        #endregion
    }


}
