/*
 * Serializable record for one realm: its id, rebuild state, hash-database checksum and timestamps,
 * with a log method that masks tokens. With a data-contract serializer only the [DataMember]
 * properties are written, so LastRebuildEventTime, RealmTokens and the kill-list manager are left
 * out. The serialization hooks keep any state above ReBuilding from being written or loaded.
 * OnSerializing saves the live state and writes a capped value, OnSerialized puts the live state
 * back, and OnDeserialized caps whatever was read.
 */
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Providers.Deduplication.Service
{
    [Serializable]
    [DataContract]
    public class RealmMapping : ILoggable
    {
        [DataMember]
        public Guid RealmGuid { get; set; }

        [DataMember]
        public RebuildState RebuildState { get; set; }

        [DataMember]
        public Byte[] HashDbChecksum { get; set; }

        [DataMember]
        public DateTime LastAccessed { get; set; }

        [DataMember]
        public DateTime LastSaveTime { get; set; }

        public DateTime LastRebuildEventTime { get; set; }

        public List<String> RealmTokens { get; set; }

        /// <summary>
        /// Holds the live state only between the OnSerializing and OnSerialized callbacks.
        /// </summary>
        private RebuildState RebuildStateSerialized { get; set; }

        public IDedupServiceKillListManager DedupServiceKillListManager { get; set; }

        [OnSerializing]
        internal void OnSerializingMethod(StreamingContext context)
        {
            this.RebuildStateSerialized = RebuildState;
            // Any state ordered after ReBuilding is written as ReBuilding, and earlier states pass
            // through unchanged.
            this.RebuildState = this.RebuildState > RebuildState.ReBuilding ? RebuildState.ReBuilding : this.RebuildState;
        }

        [OnSerialized]
        internal void OnSerializedMethod(StreamingContext context)
        {
            // Restores the in-memory value, so serializing leaves the live object as it was.
            this.RebuildState = this.RebuildStateSerialized;
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Applies the same cap on load, so a stored state above ReBuilding is never restored
            // as it is.
            if (this.RebuildState > RebuildState.ReBuilding)
            {
                this.RebuildState = RebuildState.ReBuilding;
            }
        }

        public void LogTo(StringBuilder builder)
        {
            builder.AppendLine($"\t{nameof(RealmGuid)}:                {this.RealmGuid}");
            builder.AppendLine($"\t{nameof(RebuildState)}:             {this.RebuildState}");
            string hashDbChecksumString = this.HashDbChecksum == null ? "<null>" : BitConverter.ToString(this.HashDbChecksum);
            builder.AppendLine($"\tHashDbChecksum:           {hashDbChecksumString}");
            builder.AppendLine($"\tLastAccessed:             {this.LastAccessed.ToString("dd/MM/yyyy HH:mm:ss.fff")}");
            builder.AppendLine($"\tLastSaveTime:             {this.LastSaveTime.ToString("dd/MM/yyyy HH:mm:ss.fff")}");
            builder.AppendLine($"\t{nameof(LastRebuildEventTime)}:     {this.LastRebuildEventTime}");
            builder.AppendLine($"\tRealmTokens:              {this.RealmTokens?.Count.ToString() ?? "<null>"}");
            if (this.RealmTokens?.Count > 0)
            {
                foreach (string token in this.RealmTokens)
                {
                    // Token values are never logged; only whether each one is null shows.
                    string maskedToken = token == null ? "<null>" : "********";
                    builder.AppendLine($"\tTOKEN:                              {maskedToken}");
                }
            }
            builder.AppendLine("\t--------------------------------------------------------------------------------------");
        }

    }
}
