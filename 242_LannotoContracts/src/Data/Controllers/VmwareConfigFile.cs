/*
 * Record for one VMware configuration file in a backup, holding its backup path, its size and a
 * directory identifier.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Controllers
{
    [DataContract]
    public class VmwareConfigFile
    {
        [DataMember]
        public string BackupFilePath { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public string DirectoryIdentifier { get; set; }
    }
}
