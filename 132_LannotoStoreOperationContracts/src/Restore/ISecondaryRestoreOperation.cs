/*
 * Orchestration contract for a whole secondary restore. A caller starts the operation with a
 * descriptor, progress sink and cancellation token, restores the entity, reads restore data and
 * config files, and stops with a final status. OperationState exposes the shared error and
 * cancellation state. ToGroundLayerOperationStatus turns its type into the status that
 * StopRestoreOperation accepts.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Progress;

#endregion

namespace Lannoto.Store.Operation.Contracts.Restore
{
    public interface ISecondaryRestoreOperation
    {
        OperationState OperationState { get; }

        #region Orchestration Interfaces
        void StartRestoreOperation(SecondaryRestoreOpDescriptor restoreDescriptor, IProgress<SecondaryRestoreProgress> progress, CancellationToken cancellationToken);
        /// <summary>
        /// The factory supplies a leased destination stream for each source file. The two flags set
        /// ordered fetching for writers and whether blank blocks are processed.
        /// </summary>
        RestoreOperationResult RestoreEntity(Func<SourceFile, ILease<Stream>> streamFactory, bool orderedWriterFetch, bool processBlankBlocks);
        RestoreData GetRestoreData();
        IEnumerable<string> GetAllConfigFileIds();
        void DownloadConfigFile(Stream destination, string cfgId);
        void StopRestoreOperation(GroundLayerOperationStatus status);
        #endregion

    }
}
