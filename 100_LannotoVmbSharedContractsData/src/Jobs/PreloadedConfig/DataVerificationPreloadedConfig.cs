/*
 * Preloaded configuration for data verification. It holds store service details, the backup
 * location pool to check and a flag saying whether one backup has been taken.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.PreloadedConfig
{
    [DataContract]
    public class DataVerificationPreloadedConfig : BasePreloadedConfig
    {
        [DataMember]
        public SblStoreServiceDetails StoreServiceDetails { get; set; }

        [DataMember]
        public BackupLocationPool BackupLocationPool { get; set; }

        [DataMember]
        public bool OneBackupTaken { get; set; }

        public DataVerificationPreloadedConfig() : base()
        {
        }
    }
}
