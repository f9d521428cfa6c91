/*
 * Byte-backed enum telling new files apart from incremental change files.
 */
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Providers.Replication.Data
{
    public enum RecoveryFileType : byte
    {
        NewFile,
        IncrementalChangeFile,
    }
}
