/*
 * Identifies a realm's files by category and payload, classifies them through three static
 * category sets and the payload's own flags, and serializes them to a compact binary record.
 * Equality and hashing use category and payload only, so Timestamp, PreviousTimestamp and
 * ObjectInfoGroup never affect lookups in sets or dictionaries. WriteTo and ReadFrom must mirror
 * each other field for field: each record is a category byte, a PayloadKind byte, then the
 * payload's fields in the order the matching case writes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement.Api;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Contracts.FileDetails
{
    /// <summary>
    /// Names one file of a realm: its category and the payload that tells it apart from the other
    /// files of that category. Tracking files store these as binary records (see WriteTo/ReadFrom).
    /// </summary>
    [DataContract]
    public class FileMetadata
    {
        /// <summary>
        /// Categories recorded in a realm's tracking file.
        /// </summary>
        public static readonly ISet<FileCategory> TrackableFiles = new HashSet<FileCategory>
        {
            FileCategory.VersionInfo, FileCategory.FreeSpaceDb, FileCategory.PagedPayloadFile, FileCategory.MappingDb,
            FileCategory.InterimMappingDb, FileCategory.InterimChunk, FileCategory.LinkSolo, FileCategory.LinkMerged,
            FileCategory.LinkMerging, FileCategory.ChainRdf, FileCategory.Index, FileCategory.RemovedIndex
        };

        /// <summary>
        /// Categories whose backup location name carries the time at which they were written.
        /// </summary>
        public static readonly ISet<FileCategory> TimestampedFiles = new HashSet<FileCategory>
        {
            FileCategory.CustomFile, FileCategory.LastSuccessfulBackup, FileCategory.Lifespan, FileCategory.RetentionCleanupCutoff,
            FileCategory.LinkMaster, FileCategory.PPFStatistics, FileCategory.PPFMetadata, FileCategory.BlackBlockListDb,
            FileCategory.HealthMonitorContinuationInfo
        };

        /// <summary>
        /// Database categories and the entities' config files (which backup sessions save with
        /// compression), kept compressed at the backup location.
        /// </summary>
        public static readonly ISet<FileCategory> CompressedFiles = new HashSet<FileCategory>
        {
            FileCategory.MappingDb, FileCategory.InterimMappingDb, FileCategory.Lifespan, FileCategory.LinkMaster,
            FileCategory.LinkSolo, FileCategory.BlackBlockListDb, FileCategory.LegacyBlackBlockListDb, FileCategory.VmConfig
        };

        [DataMember]
        public FileCategory Category;

        [DataMember]
        public IPayload Payload;

        /// <summary>
        /// The version of a timestamped file; unset until assigned or looked up.
        /// </summary>
        public DateTime? Timestamp { get; set; }

        /// <summary>
        /// The version that was read before the file is written again.
        /// </summary>
        public DateTime? PreviousTimestamp { get; set; }

        /// <summary>
        /// The backup location objects the file was listed from, when it was found by listing.
        /// </summary>
        public IObjectInfoGroup ObjectInfoGroup { get; set; }

        public FileMetadata(FileCategory category, IPayload payload)
        {
            Category = category;
            // A null payload is refused here, and GetHashCode relies on that when it calls
            // Payload.GetHashCode.
            Payload = payload ?? throw new ArgumentNullException(nameof(payload));
        }

        public bool IsFileTimestamped => TimestampedFiles.Contains(Category);

        /// <summary>
        /// A custom payload carries its own compression flag and ignores CompressedFiles; every
        /// other payload goes by whether its category is in that set.
        /// </summary>
        public bool IsFileCompressedInBackupLocation =>
            Payload is EntityCustomPayload custom ? custom.Compressed : CompressedFiles.Contains(Category);

        /// <summary>
        /// Only custom payloads can be unprotected; any other payload kind counts as protected.
        /// </summary>
        public bool IsFileProtected => !(Payload is EntityCustomPayload custom) || custom.IsProtected;

        public string Summary => Category + " (" + Payload + ")";

        public override bool Equals(object obj)
        {
            var other = obj as FileMetadata;
            // The static object.Equals defers to the payload's own Equals, so whether two records
            // match rests on the payload types' Equals overrides rather than on instance identity.
            return other != null && Category == other.Category && Equals(Payload, other.Payload);
        }

        public override int GetHashCode()
        {
            // The category is multiplied by 397 before the XOR with the payload hash; category 2
            // with a payload hash of 5 gives 794 ^ 5 = 799.
            return ((int)Category * 397) ^ Payload.GetHashCode();
        }

        public override string ToString()
        {
            return Summary;
        }

        /// <summary>
        /// These are the bytes written for each payload type. The values follow declaration order,
        /// from Empty at 0 to VersionInfo at 8, and they are stored in tracking files, so new kinds
        /// must be appended to keep existing records readable.
        /// </summary>
        private enum PayloadKind : byte
        {
            Empty, Id, Entity, EntityId, EntityTimestamp, EntityIdTimestamp, CfgId, EntityCustom, VersionInfo
        }

        /// <summary>
        /// Writes the record: category, payload kind, then the payload's fields.
        /// </summary>
        public void WriteTo(BinaryWriter writer)
        {
            // The category goes out as a single byte, matching the ReadByte in ReadFrom.
            writer.Write((byte)Category);
            // A type pattern switch takes the first case that matches. CfgIdPayload is an
            // EntityTimestampPayload, so its case must stay above the EntityTimestampPayload one,
            // and the same holds for any payload type placed above its base type.
            switch (Payload)
            {
                case EmptyPayload _:
                    writer.Write((byte)PayloadKind.Empty);
                    break;
                case VersionInfoPayload v:
                    writer.Write((byte)PayloadKind.VersionInfo);
                    writer.Write(v.Version);
                    writer.Write(v.Revision);
                    break;
                case IdPayload i:
                    writer.Write((byte)PayloadKind.Id);
                    writer.Write(i.Id);
                    break;
                case CfgIdPayload c:
                    writer.Write((byte)PayloadKind.CfgId);
                    WriteEntity(writer, c.Entity);
                    // ToBinary keeps the DateTime's Kind, which FromBinary restores on reading.
                    writer.Write(c.Timestamp.ToBinary());
                    // CfgId is written after the timestamp, which is the order ReadFrom reads it
                    // back in.
                    writer.Write(c.CfgId);
                    break;
                case EntityIdTimestampPayload it:
                    writer.Write((byte)PayloadKind.EntityIdTimestamp);
                    WriteEntity(writer, it.Entity);
                    writer.Write(it.Id);
                    writer.Write(it.Timestamp.ToBinary());
                    break;
                case EntityTimestampPayload t:
                    writer.Write((byte)PayloadKind.EntityTimestamp);
                    WriteEntity(writer, t.Entity);
                    writer.Write(t.Timestamp.ToBinary());
                    break;
                case EntityIdPayload ei:
                    writer.Write((byte)PayloadKind.EntityId);
                    WriteEntity(writer, ei.Entity);
                    writer.Write(ei.Id);
                    break;
                case EntityCustomPayload cu:
                    writer.Write((byte)PayloadKind.EntityCustom);
                    WriteEntity(writer, cu.Entity);
                    writer.Write(cu.Filename);
                    writer.Write(cu.Compressed);
                    writer.Write(cu.IsProtected);
                    break;
                case EntityPayload e:
                    writer.Write((byte)PayloadKind.Entity);
                    WriteEntity(writer, e.Entity);
                    break;
                default:
                    // Payload types without a case here cannot be recorded in a tracking file.
                    throw new NotSupportedException("Payload cannot be recorded: " + Payload.GetType().Name);
            }
        }

        /// <summary>
        /// Reads one record written by WriteTo; path names the file in errors.
        /// </summary>
        public static FileMetadata ReadFrom(BinaryReader reader, int fileFormatVersion, string path)
        {
            // Both bytes are cast without checking, so a category byte not defined in FileCategory
            // still comes back as that numeric value.
            var category = (FileCategory)reader.ReadByte();
            var kind = (PayloadKind)reader.ReadByte();
            IPayload payload;
            switch (kind)
            {
                case PayloadKind.Empty:
                    payload = new EmptyPayload();
                    break;
                case PayloadKind.VersionInfo:
                    // Arguments are evaluated left to right, so the reads happen in the order
                    // WriteTo wrote the fields.
                    payload = new VersionInfoPayload(reader.ReadInt32(), reader.ReadInt32());
                    break;
                case PayloadKind.Id:
                    payload = new IdPayload(reader.ReadInt32());
                    break;
                case PayloadKind.CfgId:
                {
                    // The entity and timestamp are read into locals first because the constructor
                    // takes CfgId before the timestamp, the reverse of the written order.
                    var entity = ReadEntity(reader);
                    var timestamp = DateTime.FromBinary(reader.ReadInt64());
                    payload = new CfgIdPayload(entity, reader.ReadString(), timestamp);
                    break;
                }
                case PayloadKind.EntityIdTimestamp:
                    payload = new EntityIdTimestampPayload(ReadEntity(reader), reader.ReadInt32(), DateTime.FromBinary(reader.ReadInt64()));
                    break;
                case PayloadKind.EntityTimestamp:
                    payload = new EntityTimestampPayload(ReadEntity(reader), DateTime.FromBinary(reader.ReadInt64()));
                    break;
                case PayloadKind.EntityId:
                    payload = new EntityIdPayload(ReadEntity(reader), reader.ReadInt32());
                    break;
                case PayloadKind.EntityCustom:
                    payload = new EntityCustomPayload(ReadEntity(reader), reader.ReadString(), reader.ReadBoolean(), reader.ReadBoolean());
                    break;
                case PayloadKind.Entity:
                    payload = new EntityPayload(ReadEntity(reader));
                    break;
                default:
                    // fileFormatVersion is used only in this message; a kind byte of 9 or more
                    // ends up here.
                    throw new InvalidDataException($"Unknown payload kind {kind} in {path} (format version {fileFormatVersion})");
            }

            // Timestamp, PreviousTimestamp and ObjectInfoGroup are not part of the record, so a
            // record that has just been read has them unset.
            return new FileMetadata(category, payload);
        }

        /// <summary>
        /// Writes the property count, then each key and value. A null value is written as an empty
        /// string, so it reads back as empty rather than null.
        /// </summary>
        private static void WriteEntity(BinaryWriter writer, EntityIdentifier entity)
        {
            var properties = entity.GetProperties();
            writer.Write(properties.Count);
            foreach (var pair in properties)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value ?? string.Empty);
            }
        }

        private static EntityIdentifier ReadEntity(BinaryReader reader)
        {
            // A negative count makes the Dictionary constructor throw, and a repeated key keeps
            // the last value read.
            var count = reader.ReadInt32();
            var properties = new Dictionary<string, string>(count);
            for (var i = 0; i < count; i++)
            {
                properties[reader.ReadString()] = reader.ReadString();
            }

            var entity = EntityIdentifier.CreateFromProperties(properties);
            entity.SetProperties(properties);
            return entity;
        }
    }
}
