/*
 * In-memory snapshot of the cached configuration behind IConfigCacheDatabase. It keeps flat lists
 * of hosts, virtual machines, clusters, backup location pools, master keys, schedules, licenses,
 * globals, reset flags and guest credentials. It also holds the store service and proxy settings,
 * a backup agent address and a sync version guid. Records sit side by side rather than nested; a
 * Host, for instance, names its cluster only through the string ClusterFk.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Vmb.SharedContracts.Data.Config;
using VmwareGuestCredential = Lannoto.Vmb.SharedContracts.Data.Config.VmwareGuestCredential;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class ConfigCacheDatabase : IConfigCacheDatabase
    {
        /// <summary>
        /// Every list starts empty, so callers can add to it at once; StoreService and ProxyConfig
        /// start null and OnlyProxyData false. DataContractSerializer does not run this constructor
        /// when it deserializes, so a list missing from the payload can still come back null.
        /// </summary>
        public ConfigCacheDatabase()
        {
            Host = new List<Host>();
            VirtualMachine = new List<VirtualMachine>();
            Cluster = new List<Cluster>();
            BackupLocationPool = new List<BackupLocationPool>();
            MasterEncryptionKey = new List<MasterEncryptionKey>();
            BackupSchedule = new List<BackupSchedule>();
            License = new List<License>();
            Globals = new List<Global>();
            ResetFlag = new List<Vmb.SharedContracts.Data.Config.ResetFlag>();
            StoreService = null;
            VmwareGuestCredential = new List<VmwareGuestCredential>();
            OnlyProxyData = false;
            ProxyConfig = null;
        }

        [DataMember]
        public Guid SyncVersionGuid { get; set; }

        [DataMember]
        public string BackupAgentAddress { get; set; }

        [DataMember]
        public List<Host> Host { get; set; }

        [DataMember]
        public List<VirtualMachine> VirtualMachine { get; set; }

        [DataMember]
        public List<Cluster> Cluster { get; set; }

        [DataMember]
        public List<BackupLocationPool> BackupLocationPool { get; set; }

        [DataMember]
        public List<MasterEncryptionKey> MasterEncryptionKey { get; set; }

        [DataMember]
        public List<BackupSchedule> BackupSchedule { get; set; }
        
        [DataMember]
        public List<License> License { get; set; }
        
        [DataMember]
        public List<Global> Globals { get; set; }

        [DataMember]
        public List<Vmb.SharedContracts.Data.Config.ResetFlag> ResetFlag { get; set; }

        [DataMember]
        public StoreServiceConfig StoreService { get; set; }

        [DataMember]
        public List<VmwareGuestCredential> VmwareGuestCredential { get; set; }
        
        [DataMember]
        public bool OnlyProxyData { get; set; }

        [DataMember]
        public ProxyData ProxyConfig { get; set; }
    }
}
