/*
 * Declares deletion of one entity within a job, given a temporary folder and a cancellation token,
 * returning a long.
 */
using System;
using System.Threading;
using Lannoto.Common.Core;

namespace Lannoto.Store.Contracts
{
    public interface IDeleteEntity
    {
        long DeleteEntity(Guid jobId,
            EntityIdentifier entity,
            string tempFolder,
            CancellationToken cancellationToken);
    }
}
