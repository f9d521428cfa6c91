/*
 * Preloaded configuration for an offsite copy: the host, license, VM, primary and secondary
 * location pools, store service details, encryption key and reset flags.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class OffsiteCopyPreloadedConfig : BasePreloadedConfig
    {
        [DataMember]
        public HostBase HostMachine { get; set; }

        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }

        [DataMember]
        public VirtualMachineBase VirtualMachine { get; set; }

        [DataMember]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        [DataMember]
        public List<BackupLocationPool> SecondaryRepositoryPools { get; set; }

        [DataMember]
        public SblStoreServiceDetails StoreServiceDetails { get; set; }

        [DataMember]
        public string EncryptionKey{ get; set; }

        [DataMember]
        public List<ResetFlag> ResetFlags { get; set; }

        /// <summary>
        /// The reset flag list starts empty for objects built in code. A deserialized object does
        /// not run this constructor, so it gets whatever list the message holds.
        /// </summary>
        public OffsiteCopyPreloadedConfig() : base()
        {
            ResetFlags = new List<ResetFlag>();
        }
    }
}
