/*
 * Stored per-realm record of deduplication state: the realm, whether a rebuild is required and the
 * checksum of its saved tracked blocks. On deserialization, records at version 0 are migrated from
 * two older fields into the current RebuildState. Any version other than 1 after that is rejected.
 * Some members exist only at runtime and are left out of serialization.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Services.Server.Deduplication
{
    [DataContract]
    [Serializable]
    public class RealmTrackedBlocksDetails : IRenderableAsProperties
    {
        private const int Version = 1; // Serialized and persistent, needs version check when updating
        /// <summary>
        /// DataContractSerializer does not run initializers when it deserializes. For data written
        /// without this member the value stays 0, which triggers migration.
        /// </summary>
        [DataMember] public int TrackedBlocksDetailsVersion { get; private set; } = Version;
        [DataMember] public Guid RealmId { get; set; }
        /// <summary>
        /// Runtime-only count, left out of both binary and data-contract serialization and of
        /// RenderTo.
        /// </summary>
        [NonSerialized]
        [IgnoreDataMember] public int UntrackingTermCount;
        [DataMember] public RebuildState RebuildState { get; set; }
        [DataMember] public byte[] TrackedBlocksChecksum { get; set; }
        /// <summary>
        /// Ignored for serialization, so it starts again at its default after a reload.
        /// </summary>
        [IgnoreDataMember] public DateTime LastRebuildEventTime { get; set; }

        // Before upgrading
        [DataMember(Name = "UnTrackingBlocks", EmitDefaultValue = false)] private bool? Deprecated_UnTrackingBlocks { get; set; }
        /// <summary>
        /// Old-layout fields, read only so that MigrateToV1 can convert them. They are cleared
        /// afterwards, and because EmitDefaultValue is false they are left out of later writes.
        /// </summary>
        [DataMember(Name = "PersistedRebuildState", EmitDefaultValue = false)] private Deprecated_RebuildState_V0? Deprecated_PersistedRebuildState { get; set; }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (this.TrackedBlocksDetailsVersion == 0)
            {
                MigrateToV1();
            }

            if (this.TrackedBlocksDetailsVersion != 1)
            {
                throw new NotSupportedException($"Tracked blocks details version {TrackedBlocksDetailsVersion} not supported, or migration incomplete");
            }
        }

        private void MigrateToV1()
        {
            bool untrackingBlocks = MigrateUnTrackingBlocksToV1();
            MigrateRebuildStateToV1(untrackingBlocks);
            this.TrackedBlocksDetailsVersion = 1;
        }

        private void MigrateRebuildStateToV1(bool untrackingBlocks)
        {
            // An old NotRequired becomes Required when blocks were being untracked, and an old
            // Required stays Required. Null or any other value aborts the load.
            switch (Deprecated_PersistedRebuildState)
            {
                case Deprecated_RebuildState_V0.NotRequired:
                    RebuildState = untrackingBlocks ? RebuildState.Required : RebuildState.NotRequired;
                    break;

                case Deprecated_RebuildState_V0.Required:
                    RebuildState = RebuildState.Required;
                    break;

                default:
                    throw new NotSupportedException(
                        $"Cannot migrate RebuildState, unsupported value {Deprecated_PersistedRebuildState?.ToString() ?? "<null>"} for PersistedRebuildState");
            }

            Deprecated_PersistedRebuildState = null;
        }

        private bool MigrateUnTrackingBlocksToV1()
        {
            // Version-0 data must carry this flag, or the record cannot be migrated.
            if (!Deprecated_UnTrackingBlocks.HasValue)
            {
                throw new NotSupportedException("Cannot migrate UnTrackingBlocks, unsupported value <null>");
            }

            bool result = Deprecated_UnTrackingBlocks.Value;
            Deprecated_UnTrackingBlocks = null;
            return result;
        }

        public void RenderTo(IDictionary<String, Object> props)
        {
            props.Add("TrackedBlocksDetailsVersion", TrackedBlocksDetailsVersion);
            props.Add("RealmId", RealmId);
            props.Add("RebuildState", RebuildState);
            props.Add("LastRebuildEventTime", LastRebuildEventTime);
            props.Add("TrackedBlocksChecksum", TrackedBlocksChecksum);
        }
    }
}
