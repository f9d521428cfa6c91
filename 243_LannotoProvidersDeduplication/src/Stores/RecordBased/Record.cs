/*
 * Defines the payloads a record carries after its one-byte category, and how each payload
 * serializes itself, maps to a file path and fetches its file through a repository provider. When
 * a record is read, Record.ReadFrom reads the category byte and CreatePayload picks the matching
 * empty payload class. That payload then reads its own fields in the same order its WriteTo wrote
 * them. The VM payload classes form a chain where each level writes its base fields before its
 * own, and hands categories it does not handle to the base. Equality and hashing combine the
 * category with every payload field, so records with the same category and values compare equal.
 */
using System;
using System.IO;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Providers.Deduplication.Errors;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;

namespace Lannoto.Providers.Deduplication.Stores.RecordBased
{
    // Sync with record_payloads_t in the RecordManager
    /// <summary>
    /// Empty payload for blackblocklist category
    /// </summary>
    public class EmptyPayload : IPayload
    {
        /// <summary>
        /// Writes nothing, so a BlackBlockListDb record on disk is only its category byte; ReadFrom
        /// below reads nothing to match.
        /// </summary>
        public void WriteTo(BinaryWriter writer)
        {
        }

        public void ReadFrom(BinaryReader reader, int fileFormatVersion)
        {
        }

        public string GetFilePath(RealmPathProvider pathProvider, Categories category)
        {
            // Only BlackBlockListDb maps to a path; any other category yields null, which
            // Record.GetFilePath passes on as having no physical file.
            return category == Categories.BlackBlockListDb ? pathProvider.BlackListDbPath : null;
        }

        public byte[] FetchFile(Categories category, RepositoryProvider repositoryProvider, Stream destination,
            EncryptionKey encKey, Telemetry telemetry = null)
        {
            // Other categories return null without touching the repository.
            if (category != Categories.BlackBlockListDb) return null;
            var filePath = GetFilePath(repositoryProvider.SelectedRealmPathProvider, category);
            // No lock call is made here; the locker is passed as created to
            // FetchTrackedBlackListDatabase and disposed by the using block when that call returns
            // or throws.
            using (var fl = repositoryProvider.CreateFileLocker(filePath))
            {
                return repositoryProvider.FetchTrackedBlackListDatabase(destination, fl, telemetry);
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;

            // Every EmptyPayload has no state, so any two instances are equal.
            return obj is EmptyPayload;
        }

        public override int GetHashCode()
        {
            // A constant hash is consistent with Equals because all instances are equal.
            return 0;
        }

        public string Summary
        {
            get { return "Empty"; }
        }

        public override string ToString()
        {
            // Gives the runtime type name rather than a field dump, since there are no fields.
            return GetType().Name;
        }
    }

    /// <summary>
    /// Id-based payload; used for the FreeSpace and RawData categories
    /// </summary>
    public class IdPayload : IPayload
    {
        /// <summary>
        /// Selects which file of the category this record refers to; serialized as a 4-byte
        /// integer.
        /// </summary>
        public int Id;

        public IdPayload()
        {
        }

        public IdPayload(int id)
        {
            Id = id;
        }

        public void WriteTo(BinaryWriter writer)
        {
            // The serialized payload is just the four bytes of Id, little-endian as BinaryWriter
            // writes them.
            writer.Write(Id);
        }

        public void ReadFrom(BinaryReader reader, int fileFormatVersion)
        {
            // fileFormatVersion is ignored; the layout is the same in every version.
            Id = reader.ReadInt32();
        }

        public string GetFilePath(RealmPathProvider pathProvider, Categories category)
        {
            // Id picks the file within the category; for example Id 7 with FreeSpaceDb gives
            // GetFreeSpaceDbPath(7).
            switch (category)
            {
                case Categories.FreeSpaceDb:
                    return pathProvider.GetFreeSpaceDbPath(Id);
                case Categories.RawDataFile:
                    return pathProvider.GetRawDataFilePath(Id);
                default:
                    return null;
            }
        }

        public byte[] FetchFile(Categories category, RepositoryProvider repositoryProvider, Stream destination,
            EncryptionKey encKey, Telemetry telemetry = null)
        {
            switch (category)
            {
                case Categories.FreeSpaceDb:
                    var filePath = GetFilePath(repositoryProvider.SelectedRealmPathProvider, category);
                    using (var fl = repositoryProvider.CreateFileLocker(filePath))
                    {
                        // Takes a shared-read lock with the long timeout before the fetch, so the
                        // database is read while locked; the using block releases the locker after
                        // the fetched digest is returned.
                        fl.LockAllowSharedRead(repositoryProvider.ConfigurationProvider.DedupFileLockLongTimeout,
                            FileAccess.Read);
                        return repositoryProvider.FetchFreeSpaceDatabase(Id, destination, fl, telemetry);
                    }
                case Categories.RawDataFile:
                    // RawDataFile has a path in GetFilePath but cannot be fetched through this
                    // method, unlike unknown categories, which simply return null.
                    throw new NotSupportedException();
                default:
                    return null;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;

            var other = obj as IdPayload;
            // The as cast accepts any IdPayload, and the boxed ints are compared by value.
            return other != null && Equals(Id, other.Id);
        }

        public override int GetHashCode()
        {
            // The Id itself is the hash, so equal Ids give equal hashes.
            return Id;
        }

        public string Summary
        {
            get { return Id.ToString(); }
        }

        public override string ToString()
        {
            return $"Id: {Id}";
        }
    }

    /// <summary>
    /// Customer, cluster and Id-based payload; used for the LifetimeDb and BackupData categories
    /// </summary>
    public class VmIdPayload : IPayload
    {
        /// <summary>
        /// May be null; WriteTo stores null as an empty string and ReadFrom turns an empty string
        /// back into null.
        /// </summary>
        public string CustomerId;
        /// <summary>
        /// Required by WriteTo, which throws when this or VmId is null.
        /// </summary>
        public string ClusterId;
        public string VmId;

        // For de-serializers
        internal VmIdPayload() { }

        public VmIdPayload(string customerId, string clusterId, string vmId)
        {
            CustomerId = customerId;
            ClusterId = clusterId;
            VmId = vmId;
        }

        /// <summary>
        /// The VM of this payload as the entity identifier that the entity-keyed code takes.
        /// </summary>
        public Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier Entity =>
            new Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.VirtualMachineIdentifier(CustomerId, ClusterId, VmId);

        public virtual void WriteTo(BinaryWriter writer)
        {
            // Because null is written as an empty string, a truly empty CustomerId would read back
            // as null; rejecting it keeps the round trip exact.
            if (CustomerId != null && CustomerId.Length == 0)
            {
                throw new NotSupportedException("Customer ID cannot be empty");
            }
            // Both checks run before any field is written to the writer.
            if (ClusterId == null || VmId == null)
            {
                throw new NullReferenceException("ClusterId and VmId are required");
            }

            // Each string gets BinaryWriter's length prefix; for CustomerId null, ClusterId "c",
            // VmId "v" the fields are "", "c" and "v".
            writer.Write(CustomerId ?? string.Empty);
            writer.Write(ClusterId);
            writer.Write(VmId);
        }

        public virtual void ReadFrom(BinaryReader reader, int fileFormatVersion)
        {
            // Version 1 files hold a 4-byte integer where later versions hold the customer string;
            // it is read and dropped, leaving CustomerId as the constructor set it, which is null
            // for the deserializer constructor.
            if (fileFormatVersion == 1)
            {
                reader.ReadInt32(); // Customer ID was not included in the first version and the repository contained pre-customer customer data
            }
            else
            {
                CustomerId = reader.ReadString();
                // Reverses the null-to-empty mapping done in WriteTo.
                if (CustomerId.Length == 0) CustomerId = null;
            }

            ClusterId = reader.ReadString();
            VmId = reader.ReadString();
        }

        /// <summary>
        /// Virtual so the timestamped subclasses can add their categories and fall back here for
        /// LifetimeDb and BackupData.
        /// </summary>
        public virtual string GetFilePath(RealmPathProvider pathProvider, Categories category)
        {
            switch (category)
            {
                case Categories.LifetimeDb:
                    return pathProvider.GetLifetimeDbPath(CustomerId, ClusterId, VmId);
                case Categories.BackupData:
                    return pathProvider.GetBackupDataPath(CustomerId, ClusterId, VmId);
                default:
                    return null;
            }
        }

        public virtual byte[] FetchFile(Categories category, RepositoryProvider repositoryProvider,
            Stream destination, EncryptionKey encKey, Telemetry telemetry = null)
        {
            switch (category)
            {
                // A subclass reaching this through its default case fetches the lifetime database
                // for the same customer, cluster and VM.
                case Categories.LifetimeDb:
                    var filePath = GetFilePath(repositoryProvider.SelectedRealmPathProvider, category);
                    using (var fl = repositoryProvider.CreateFileLocker(filePath))
                    {
                        // Shared-read lock with the long timeout is held for the whole fetch and
                        // released when the using block ends.
                        fl.LockAllowSharedRead(repositoryProvider.ConfigurationProvider.DedupFileLockLongTimeout,
                            FileAccess.Read);
                        return repositoryProvider.FetchTrackedLifetimeDatabase(CustomerId, ClusterId, VmId, destination,
                            fl, telemetry);
                    }
                case Categories.BackupData:
                    // BackupData has a path but cannot be fetched here; unknown categories return
                    // null instead.
                    throw new NotSupportedException();
                default:
                    return null;
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;

            var other = obj as VmIdPayload;
            // Static object.Equals treats two nulls as equal, so two payloads with null CustomerId
            // and matching cluster and VM are equal.
            return other != null &&
                   Equals(CustomerId, other.CustomerId) &&
                   Equals(ClusterId, other.ClusterId) &&
                   Equals(VmId, other.VmId);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each level multiplies by 397 before XOR so field order matters; a null field
                // adds 0, and unchecked lets the products wrap instead of throwing.
                return ((((CustomerId != null ? CustomerId.GetHashCode() : 0)*397)
                       ^ (ClusterId != null ? ClusterId.GetHashCode() : 0))*397)
                       ^ (VmId != null ? VmId.GetHashCode() : 0);
            }
        }

        public virtual string Summary
        {
            // A null CustomerId leaves a leading separator, e.g. null, "c", "v" gives ", c, v".
            get { return CustomerId + ", " + ClusterId + ", " + VmId; }
        }

        public override string ToString()
        {
            return $"CustomerId: {CustomerId}, ClusterId: {ClusterId}, VmId: {VmId}";
        }
    }

    /// <summary>
    /// Customer, cluster, Id and timestamp-based payload; used for the mapping database categories
    /// </summary>
    public class VmIdTimestampPayload : VmIdPayload
    {
        /// <summary>
        /// Stored with ToBinary, which packs ticks and DateTimeKind into one long so FromBinary
        /// restores both.
        /// </summary>
        public DateTime Timestamp;

        // For de-serializers
        internal VmIdTimestampPayload() { }

        public VmIdTimestampPayload(string customerId, string clusterId, string vmId, DateTime timestamp)
            : base(customerId, clusterId, vmId)
        {
            Timestamp = timestamp;
        }

        public override void WriteTo(BinaryWriter writer)
        {
            // Base fields come first and the 8-byte timestamp last; ReadFrom must read in the same
            // order.
            base.WriteTo(writer);
            writer.Write(Timestamp.ToBinary());
        }

        public override void ReadFrom(BinaryReader reader, int fileFormatVersion)
        {
            base.ReadFrom(reader, fileFormatVersion);
            var ts = reader.ReadInt64();
            // Restores the Kind along with the ticks, so a UTC timestamp reads back as UTC.
            Timestamp = DateTime.FromBinary(ts);
        }

        public override string GetFilePath(RealmPathProvider pathProvider, Categories category)
        {
            // Handles the four mapping categories; everything else goes to VmIdPayload, so
            // LifetimeDb and BackupData still resolve for this type.
            switch (category)
            {
                case Categories.MappingDb:
                    return pathProvider.GetMapDbPath(CustomerId, ClusterId, VmId, Timestamp);
				case Categories.InterimMappingDb:
					return pathProvider.GetInterimDbPath(CustomerId, ClusterId, VmId, Timestamp);
                case Categories.PartialMappingDb:
                    return pathProvider.GetPartialMapDbPath(CustomerId, ClusterId, VmId, Timestamp);
                case Categories.PartialInterimMappingDb:
                    return pathProvider.GetPartialInterimDbPath(CustomerId, ClusterId, VmId, Timestamp);
                default:
                    return base.GetFilePath(pathProvider, category);
            }
        }

        public override byte[] FetchFile(Categories category, RepositoryProvider repositoryProvider, Stream destination, EncryptionKey encKey, Telemetry telemetry = null)
        {
            // No file locker is created for these four categories; the repository methods are
            // called directly, and encKey is not used by them.
            switch (category)
            {
                case Categories.MappingDb:
                    return repositoryProvider.FetchMappingDatabase(CustomerId, ClusterId, VmId, Timestamp, destination, telemetry);
				case Categories.InterimMappingDb:
					return repositoryProvider.FetchInterimDatabase(CustomerId, ClusterId, VmId, Timestamp, destination, telemetry);
                case Categories.PartialMappingDb:
                    // This call takes the entity identifier built from the three ids instead of
                    // passing them one by one.
                    return repositoryProvider.FetchPartialMappingDatabase(Entity, Timestamp, destination, telemetry);
                case Categories.PartialInterimMappingDb:
                    return repositoryProvider.FetchPartialInterimDatabase(CustomerId, ClusterId, VmId, Timestamp, destination, telemetry);
                default:
                    return base.FetchFile(category, repositoryProvider, destination, encKey, telemetry);
            }
        }

    public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;

            var other = obj as VmIdTimestampPayload;
            // Base comparison covers the three ids first; DateTime.Equals compares ticks only, so
            // the same instant with a different Kind still counts as equal.
            return other != null && base.Equals(other) && Timestamp.Equals(other.Timestamp);
        }

        public override int GetHashCode()
        {
            // Combines the base hash with the timestamp hash in the same multiply-and-XOR pattern
            // as the base.
            unchecked { return (base.GetHashCode() * 397) ^ Timestamp.GetHashCode(); }
        }

        public override string Summary
        {
            // Compact form with no separators inside date or time; the K specifier adds Z for UTC,
            // an offset for local time and nothing for unspecified.
            get { return base.Summary + ", " + Timestamp.ToString("yyyyMMdd'T'HHmmssK"); }
        }

        public override string ToString()
        {
            // Same fields as Summary but in the separated, readable form for logs.
            return $"{base.ToString()}, Timestamp: {Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")}";
        }
    }

    /// <summary>
    /// Customer, cluster, Id and Config Id-based payload; used for the VmConfig category
    /// </summary>
    public class CfgIdPayload : VmIdTimestampPayload
    {
        /// <summary>
        /// Identifies the configuration file within a VM and timestamp; serialized after the
        /// timestamp.
        /// </summary>
        public string CfgId;

        // For de-serializers
        internal CfgIdPayload() { }

        public CfgIdPayload(string customerId, string clusterId, string vmId, string cfgId, DateTime timestamp)
            : base(customerId, clusterId, vmId, timestamp)
        {
            CfgId = cfgId;
        }

        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            // Full layout: customer, cluster and VM strings, the 8-byte timestamp, then the CfgId
            // string.
            writer.Write(CfgId);
        }

        public override void ReadFrom(BinaryReader reader, int fileFormatVersion)
        {
            base.ReadFrom(reader, fileFormatVersion);
            CfgId = reader.ReadString();
        }

        public override string GetFilePath(RealmPathProvider pathProvider, Categories category)
        {
            switch (category)
            {
                case Categories.VmConfig:
                    // VmConfig paths use all five fields; other categories fall through to the
                    // mapping and VM cases.
                    return pathProvider.GetVmConfigPath(CustomerId, ClusterId, VmId, CfgId, Timestamp);
                default:
                    return base.GetFilePath(pathProvider, category);
            }
        }

        public override byte[] FetchFile(Categories category, RepositoryProvider repositoryProvider,
            Stream destination, EncryptionKey encKey, Telemetry telemetry = null)
        {
            switch (category)
            {
                case Categories.VmConfig:
                    // VmConfig is the only category in this chain whose fetch receives encKey.
                    return repositoryProvider.FetchVmConfigFile(CustomerId, ClusterId, VmId, CfgId, Timestamp,
                        destination, encKey, telemetry);
                default:
                    return base.FetchFile(category, repositoryProvider, destination, encKey, telemetry);
            }
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;

            var other = obj as CfgIdPayload;
            // Compares the ids and timestamp through the base, then CfgId ordinally.
            return other != null && base.Equals(other) && CfgId.Equals(other.CfgId);
        }

        public override int GetHashCode()
        {
            // Adds CfgId to the chained hash so configs of the same VM and time hash differently.
            unchecked { return (base.GetHashCode() * 397) ^ CfgId.GetHashCode(); }
        }

        public override string Summary
        {
            get { return base.Summary + ", " + CfgId; }
        }

        public override string ToString()
        {
            return $"{base.ToString()}, CfgId: {CfgId}";
        }
    }

    /// <summary>
    /// Version payload; used with the version category
    /// </summary>
    class VersionInfoPayload : IPayload
    {
        /// <summary>
        /// Marker written first in the payload; ReadFrom rejects a file whose marker does not match
        /// exactly.
        /// </summary>
        public const string Memento = "Lannoto|TF";

        /// <summary>
        /// The parameterless constructor leaves int.MinValue here until ReadFrom overwrites it;
        /// Revision stays 0 unless read or set directly.
        /// </summary>
        public int Version = int.MinValue;
        public int Revision;

        public VersionInfoPayload()
        {
        }

        public VersionInfoPayload(int version)
        {
            Version = version;
        }

        public void WriteTo(BinaryWriter writer)
        {
            // Layout: the length-prefixed marker string, then Version and Revision as 4-byte
            // integers.
            writer.Write(Memento);
            writer.Write(Version);
            writer.Write(Revision);
        }

        public void ReadFrom(BinaryReader reader, int fileFormatVersion)
        {
            // Checked before the numbers are read; the FormatException is wrapped by
            // Record.ReadFrom as a corrupted-file error with the path.
            if (reader.ReadString() != Memento)
            {
                throw new FormatException("Corrupted file header");
            }

            Version = reader.ReadInt32();
            Revision = reader.ReadInt32();
        }

        public string GetFilePath(RealmPathProvider pathProvider, Categories category)
        {
            // Version info has no file of its own, so Record.GetFilePath returns null for it.
            return null;
        }

        public byte[] FetchFile(Categories category, RepositoryProvider repositoryProvider, Stream destination,
            EncryptionKey encKey, Telemetry telemetry = null)
        {
            // Nothing to fetch, matching the null path.
            return null;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, this)) return true;

            var other = obj as VersionInfoPayload;
            return other != null && Version == other.Version && Revision == other.Revision;
        }

        public override int GetHashCode()
        {
            // Plain XOR: any pair with Version equal to Revision hashes to 0, e.g. 3 and 3.
            unchecked { return Version ^ Revision; }
        }

        public string Summary
        {
            get { return Version + ", " + Revision; }
        }

        public override string ToString()
        {
            return $"Version: {Version}, Revision: {Revision}";
        }
    }

    /// <summary>
    /// A record in Deduplication Provider's file record management system
    /// </summary>
    public class Record
    {
        // Sync with RecordManager::_categories_t. The record categories are the Categories of
        // Lannoto.Contracts (same values, and the later categories), which this part's code uses.

        public readonly Categories Category;

        /// <summary>
        /// May be null when a record is built directly; GetFilePath, FetchFile, Equals, GetHashCode
        /// and Summary all handle a null payload.
        /// </summary>
        public readonly IPayload Payload;

        public Record(Categories category, IPayload payload)
        {
            Category = category;
            Payload = payload;
        }

        // Helper method for creating the payload according to the provided category; will throw an exception with unsupported categories
        internal static IPayload CreatePayload(Categories category)
        {
            // The one map from category byte to payload class; a category missing here cannot be
            // read back, e.g. a MappingDb byte yields a VmIdTimestampPayload whose fields ReadFrom
            // then fills.
            switch (category)
            {
                case Categories.FreeSpaceDb:
                case Categories.RawDataFile:
                    return new IdPayload();
                case Categories.LifetimeDb:
                case Categories.BackupData:
                    return new VmIdPayload();
                case Categories.MappingDb:
                case Categories.PartialMappingDb:
                case Categories.InterimMappingDb:
                case Categories.PartialInterimMappingDb:
                    return new VmIdTimestampPayload();
                case Categories.VmConfig:
                    return new CfgIdPayload();
                case Categories.VersionInfo:
                    return new VersionInfoPayload();
                case Categories.BlackBlockListDb:
                    return new EmptyPayload();
                default:
                    throw new NotSupportedException("Unsupported payload type " + category);
            }
        }

        // Helper method for writing a record and its payload to the data storage with the proper format; never throw any errors when successful (returns no status)
        internal static void WriteTo(BinaryWriter writer, Categories category, IPayload payload = null)
        {
            // Category is stored as one byte, so only values 0 to 255 survive the round trip;
            // ReadFrom casts the byte back.
            writer.Write((byte) category);
            if (payload != null)
            {
                payload.WriteTo(writer);
            }
            // Flushes after every record so each write reaches the stream before the method
            // returns.
            writer.Flush();
        }

        // Helper method for reading a record and deserializing the record and its payload from the data storage with the proper format; will throw an exception with unsupported categories and/or malformed records
        internal static Record ReadFrom(BinaryReader reader, int fileFormatVersion, string path)
        {
            try
            {
                Categories category;
                try
                {
                    // End of stream here, before a record starts, is the normal end and returns
                    // null so callers can read until null; end of stream inside a payload is not
                    // caught here and becomes a corruption error.
                    category = (Categories) reader.ReadByte();
                }
                catch (EndOfStreamException)
                {
                    // Reached the end of the file; exit gracefully
                    return null;
                }

                // An unknown category byte throws NotSupportedException, which the outer catch
                // wraps like any other malformed record.
                var payload = CreatePayload(category);
                // Will throw if category is unsupported

                if (payload != null)
                {
                    payload.ReadFrom(reader, fileFormatVersion);
                }
                return new Record(category, payload);
            }
            catch (Exception ex)
            {
                // Every failure, including a bad version marker or a truncated payload, is
                // reported as FileIsCorrupted with the inner exception and the file path.
                throw new DedupException(DedupException.Codes.FileIsCorrupted, ex, path);
            }
        }

        internal void WriteTo(BinaryWriter writer)
        {
            // Delegates to the static overload so records and bare category writes share one
            // layout.
            WriteTo(writer, Category, Payload);
        }

        /// <summary>
        /// Return the physical path for the record.
        /// </summary>
        /// <param name="pathProvider">Path provider based on the realm to use for getting the paths</param>
        /// <returns>The path in which the record's data can be found, or null if the record has no physical representation</returns>
        public string GetFilePath(RealmPathProvider pathProvider)
        {
            // A null payload yields a null path instead of throwing.
            return Payload?.GetFilePath(pathProvider, Category);
        }

        /// <summary>
        /// Retrieve the data stored by the record
        /// </summary>
        /// <param name="repositoryProvider">The repository provider to use for fetching the data</param>
        /// <param name="destination">The destination stream in which the fetched data is stored</param>
        /// <param name="encKey">encryption key to use</param>
        /// <param name="telemetry">Telemetry object, or null if no monitoring is needed</param>
        /// <returns>A digest over the fetched data; digest algorithm is determined via the configuration, or null if the record has no physical representation or to be fetched</returns>
        public byte[] FetchFile(RepositoryProvider repositoryProvider, Stream destination, EncryptionKey encKey, Telemetry telemetry = null)
        {
            // A null payload yields a null digest, the same as a payload with nothing to fetch.
            return Payload?.FetchFile(Category, repositoryProvider, destination, encKey, telemetry);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj)) return true;

            var other = obj as Record;
            if (other == null) return false;

            // object.Equals handles null payloads and dispatches to the payload's own override.
            return Category == other.Category && Equals(Payload, other.Payload);
        }

        public override int GetHashCode()
        {
            // The category byte is scaled by 397 and XORed with the payload hash; category 3 with
            // a null payload gives 1191.
            unchecked { return ((byte) Category * 397) ^ (Payload != null ? Payload.GetHashCode() : 0); }
        }

        public string Summary
        {
            // Without a payload only the category name is shown.
            get { return Payload == null ? Category.ToString() : (Category + ", " + Payload.Summary); }
        }

        public override string ToString()
        {
            // A null payload formats as empty parentheses, since string.Format writes null as an
            // empty string.
            return string.Format("Category: {0}, Payload: ({1})", Category, Payload);
        }
    }
}
