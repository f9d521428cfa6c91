/*
 * Groups getters for the handshake, backup, restore, rollback and retention WAN proxies plus an
 * IOffsiteProvider. The Obsolete attribute makes the compiler warn wherever the interface is used.
 */
using Lannoto.Contracts.BackupServer.Interfaces.Proxies;
using Lannoto.Contracts.BackupServer.Interfaces.Helpers;

namespace Lannoto.Contracts.BackupServer
{
    [System.Obsolete("It is part of old V6 which is still supported. Should not be used in future code")]
    public interface IBackupServerProviderFactory
    {
        IWanHandshakeProxy WanHandshakeProxy { get; }
        IWanBackupOperationsProxy WanBackupOperationsProxy { get; }
        IWanRestoreOperationsProxy WanRestoreOperationsProxy { get; }
        IWanRollbackProxy WanRollbackProxy { get; }
        IWanRetentionProxy WanRetentionProxy { get; }
        IOffsiteProvider OffsiteProvider { get; }
    }
}
