using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Foundation.Contracts.HealthMonitor
{
    [DataContract]
    public class PPFContinuationInfo : IRenderableAsProperties
    {
        /// <summary>
        /// Bump together with a new MigrateToVn step in OnDeserialized when a data member changes.
        /// </summary>
        public const int ContinuationInfoVersion = 1; // If changes are made to any fields add a migration step
        [DataMember]
        public int PPFId { get; private set; }
        [DataMember]
        public long NextLinkMasterBlockToProcess { get; private set; }
        [DataMember]
        public DateTime? LastPpfFullScan { get; private set; }
        [DataMember]
        public TimeSpan? PrevTotalDuration { get; private set; }
        [DataMember]
        public int Version { get; private set; }

        /// <summary>
        /// The lastProcessedLinkMasterBlock argument is stored as the next block to process.
        /// </summary>
        public PPFContinuationInfo(int ppfId, long lastProcessedLinkMasterBlock, DateTime? lastPpfFullScan,
            TimeSpan? prevTotalDuration = null)
        {
            PPFId = ppfId;
            NextLinkMasterBlockToProcess = lastProcessedLinkMasterBlock;
            LastPpfFullScan = lastPpfFullScan;
            PrevTotalDuration = prevTotalDuration;
            Version = ContinuationInfoVersion;
        }

        /// <summary>
        /// Data written before Version existed deserializes with Version 0 and is migrated; any
        /// other version that does not end at the current one throws.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (Version == 0)
            {
                MigrateToV1();
            }
            if (Version != ContinuationInfoVersion)
            {
                throw new NotSupportedException(
                    $"PPF continuation info version {Version} not supported, or migration incomplete");
            }
        }

        /// <summary>
        /// Upgrades this instance to version 1. Used when continuation info has been serialized in an older
        /// format, typically due to an upgrade of the store service/client which changed the format. Continuation
        /// info is expected to be short lived.
        /// </summary>
        private void MigrateToV1()
        {
            // Resets the resume point and scan time, so a migrated PPF is rescanned from block 0.
            NextLinkMasterBlockToProcess = 0;
            LastPpfFullScan = null;
            // Setting Version last means a failed earlier step leaves the old version in place,
            // and each later migration step can check for the version it upgrades from.
            Version = 1; // OBS: Keep this step last, to properly support multi step migration 
        }

        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(PPFId)] = PPFId;
            props[nameof(NextLinkMasterBlockToProcess)] = NextLinkMasterBlockToProcess;
            props[nameof(LastPpfFullScan)] = LastPpfFullScan;
            props[nameof(PrevTotalDuration)] = PrevTotalDuration;
            props[nameof(Version)] = Version;
        }
    }
}
