/*
 * Session contract for a secondary restore connection. StartSession takes the descriptor, the
 * shared OperationState and a progress sink, and returns the provider that transfers blocks.
 * Restore data and configuration blobs are then read by id. StopSession closes the session with
 * the final status and result sizes.
 */
#region

using System;
using System.Collections.Generic;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Store.Contracts;
using Lannoto.Store.Operation.Contracts;
using Lannoto.Store.Operation.Essential.Contracts.Progress;

#endregion

namespace Lannoto.Store.Operation.Contracts.Restore
{
    public interface ISecondaryRestoreConnection
    {
        ISecondaryTargetRestoreProvider StartSession(SecondaryRestoreOpDescriptor restoreDesc,
                                                     OperationState operationState,
                                                     IProgress<SecondaryRestoreProgress> progress);

        RestoreData GetRestoreData();
        byte[] GetConfig(string cfgId);
        IEnumerable<string> GetAllConfigIds();

        void StopSession(GroundLayerOperationStatus status, RestoreOperationResult restoreOperationResult);
    }
}
