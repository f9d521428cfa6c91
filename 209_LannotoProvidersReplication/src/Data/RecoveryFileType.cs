using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Policy;
using Lannoto.Contracts.Data.Recovery;
using Lannoto.Providers.Replication.Data.RequestsResponses;

namespace Lannoto.Providers.Replication.Data
{
    /// <summary>
    /// Stored as one byte, so the numeric values of these members must stay stable.
    /// </summary>
    public enum RecoveryFileType : byte
    {
        NewFile,
        IncrementalChangeFile,
    }
}
