// The S3 providers linked from Lannoto.Providers.Deduplication (243) are written against that
// part's global usings: the telemetry of its tubes and channels is the one of
// Lannoto.Common.DataTransfer.Tubes.
global using Telemetry = Lannoto.Common.DataTransfer.Tubes.Telemetry;
// S3BackupContext implements 243's IRepositoryBackupContext, which is written against that part's
// own block types.
global using BlockSource = Lannoto.Providers.Deduplication.Contracts.BlockSource;
global using BlockShared = Lannoto.Providers.Deduplication.Contracts.BlockShared;
