/*
 * Data contract for a VMware configuration file in a backup: its backup path, size and directory
 * identifier.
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
