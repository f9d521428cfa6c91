using System;
using System.Collections.Generic;
using Lannoto.Common.DataTransfer.Core;

namespace Lannoto.Store.Contracts.Interfaces
{
    /// <summary>
    /// An open mapping database, read by callers that compare or verify source files.
    /// </summary>
    public interface IMappingDatabaseConnection : IDisposable
    {
        DateTime GetBackupVersion();

        IEnumerable<SourceFile> GetSourceFiles();

        IEnumerable<BlockInfo> ReadAllWithLength(long fileId, long fileSize);
    }
}
