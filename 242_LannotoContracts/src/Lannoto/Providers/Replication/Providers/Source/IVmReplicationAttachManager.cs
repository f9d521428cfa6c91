/*
 * Adds attach, discard and make-live operations to the replication source manager base, and
 * requires disposal.
 */
using System;
using Lannoto.Contracts.Interfaces.Replication;

namespace Lannoto.Providers.Replication.Providers.Source
{
    public interface IVmReplicationAttachManager : IVmReplicationSourceManagerBase, IDisposable
    {
        void AttachVm(DateTime attachVersion, string newVmName);

        void DiscardVm();

        void MakeVmLive();
    }
}
