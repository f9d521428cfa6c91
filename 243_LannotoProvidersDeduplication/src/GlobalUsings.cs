// The telemetry of this part's tubes and channels is the one of Lannoto.Common.DataTransfer.Tubes.
global using Telemetry = Lannoto.Common.DataTransfer.Tubes.Telemetry;
// Names that both this part and the contracts it builds on declare: this part's code is written
// against its own block, realm path and database types and against the dedup operation
// contracts of Lannoto.Contracts.
global using BlockSource = Lannoto.Providers.Deduplication.Contracts.BlockSource;
global using BlockShared = Lannoto.Providers.Deduplication.Contracts.BlockShared;
global using RealmPathProvider = Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers.RealmPathProvider;
global using Database = Lannoto.Providers.Deduplication.Stores.Databases.Database;
global using EncryptionKey = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey;
global using RealmSelector = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RealmSelector;
global using RetentionSettings = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RetentionSettings;
global using PolicySettings = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.PolicySettings;
global using RetentionVersions = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.RetentionVersions;
// The dedup exception of Lannoto.Contracts.Deduplication is the fuller copy of this part's own.
global using DedupException = Lannoto.Contracts.Deduplication.DedupException;
// Names that two referenced parts declare alike: the fuller copy, or the one whose members this
// part calls.
global using OperationHelpers = Lannoto.Providers.Deduplication.Utils.OperationHelpers;
global using StringUtilities = Lannoto.Common.Core.StringUtilities;
// The record categories of the tracking files (Record.Category).
global using Categories = Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.Categories;
// The payloads of this part's own records (Stores.RecordBased.Record takes this part's IPayload).
global using IdPayload = Lannoto.Providers.Deduplication.Stores.RecordBased.IdPayload;
global using CfgIdPayload = Lannoto.Providers.Deduplication.Stores.RecordBased.CfgIdPayload;
// RetentionSettings.Archive (Lannoto.Contracts) carries this ArchiveType.
global using ArchiveType = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.ArchiveType;
// The records of this part's tracking files and the entity payloads of Lannoto.Contracts they carry.
global using Record = Lannoto.Providers.Deduplication.Stores.RecordBased.Record;
global using EntityTimestampPayload = Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.EntityTimestampPayload;
