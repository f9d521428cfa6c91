using System.Runtime.CompilerServices;

// The S3 providers of this part are compiled into Lannoto.Providers.Deduplication.S3 (234) and use
// this part's internal channel and bridge types.
[assembly: InternalsVisibleTo("Lannoto.Providers.Deduplication.S3")]
