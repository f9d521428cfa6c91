/*
 * Declares a releasable component initialized with a version timestamp, an entity, a callback run
 * after locking and a cancellation token, which links and unlinks blocks and then commits, closes
 * and uploads its link solo data by id or all at once.
 */
using Lannoto.Common.DataTransfer.Core;
using System;
using System.Threading;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Foundation.Contracts
{
    public interface ILinkSoloManager : IReleasable
    {
        bool Initialized { get; }

        void Initialize(DateTime versionTimestamp,
            Lannoto.Store.Contracts.EntityIdentifier entity, Action actionAfterLocking, CancellationToken cancellationToken);

        void LinkBlock(BlockInfo block);

        UnlinkBlockResult UnlinkBlock(BlockInfo block, CancellationToken cancellationToken);

        void Commit(int id);
        void CommitAll();

        void Close(int id);

        void UploadLinkSolos();
        void CloseAll(bool clearFromMemory);

        void CreateUnlinkEntityBlocksLinkSolo(int ppfId);

        void SetPPFMonitorState(Lannoto.Store.Contracts.HealthMonitor.PPFMonitorState state);
    }
}
