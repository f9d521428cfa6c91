/*
 * Holds the cached configuration as settable lists, one per kind of item, plus a sync version
 * Guid, the backup agent address, store service settings, proxy data and a proxy-only flag. The
 * using aliases pick the ConfigCache types for Host, VirtualMachine, BackupLocationPool,
 * BackupSchedule, MasterEncryptionKey and Global, because the Config namespaces are imported as
 * well.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.Config;
using BackupLocationPool = Lannoto.Contracts.Data.ConfigCache.BackupLocationPool;
using BackupSchedule = Lannoto.Contracts.Data.ConfigCache.BackupSchedule;
using Global = Lannoto.Contracts.Data.ConfigCache.Global;
using Host = Lannoto.Contracts.Data.ConfigCache.Host;
using MasterEncryptionKey = Lannoto.Contracts.Data.ConfigCache.MasterEncryptionKey;
using VirtualMachine = Lannoto.Contracts.Data.ConfigCache.VirtualMachine;

namespace Lannoto.Contracts.Interfaces.Database
{
    public interface IConfigCacheDatabase
    {
        Guid SyncVersionGuid { get; set; }

        string BackupAgentAddress { get; set; }

        List<Host> Host { get; set; }

        List<VirtualMachine> VirtualMachine { get; set; }

        List<Data.ConfigCache.Cluster> Cluster { get; set; }

        List<BackupLocationPool> BackupLocationPool { get; set; }

        List<MasterEncryptionKey> MasterEncryptionKey { get; set; }

        List<BackupSchedule> BackupSchedule { get; set; }

        List<License> License { get; set; }

        List<Global> Globals { get; set; }

        /// <summary>
        /// ResetFlag and VmwareGuestCredential are written with their SharedContracts namespace to
        /// select those types over any of the same name in the other imported namespaces.
        /// </summary>
        List<Vmb.SharedContracts.Data.Config.ResetFlag> ResetFlag { get; set; }

        StoreServiceConfig StoreService { get; set; }

        List<Vmb.SharedContracts.Data.Config.VmwareGuestCredential> VmwareGuestCredential { get; set; }

        bool OnlyProxyData { get; set; }

        ProxyData ProxyConfig { get; set; }
    }
}
