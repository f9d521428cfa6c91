/*
 * Describes one file chosen for backup as a data contract: the path it is read from, a platform
 * path, a VSS path, where it is located, and VMware disk details such as capacity, change id and
 * datastore. It only holds values and has no behaviour.
 */
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Vss;


namespace Lannoto.Contracts.Data.Controllers
{
  [DataContract]
  public class BackupSourceFile
  {
    [DataMember]
    public string SourcePath { get; set; }
    [DataMember]
    public string PlatformPath { get; set; }  // used by the platform to copy or not copy from the Source Path
    [DataMember]
    public string VssPath { get; set; }
    [DataMember]
    public VmwareConfigFile VmwareConfigFile { get; set; }
    /// <summary>
    /// This is a separate flag; nothing here ties it to whether VmwareConfigFile is set.
    /// </summary>
    [DataMember]
    public bool IsVmwareConfigFile { get; set; }
    [DataMember]
    public bool IsFileOnClusterSharedVolume { get; set; }
    [DataMember]
    public VssLocationType LocationType { get; set; }
    [DataMember]
    public bool AddedExclusivelyByVss { get; set; }
    [DataMember]
    public bool AutoRecoveryFile { get; set; }
    [DataMember]
    public string Key { get; set; }
    [DataMember]
    public long DiskCapacity { get; set; }
    [DataMember]
    public string ChangeId { get; set; }

    [DataMember]
    public string DataStore { get; set; }

  }
}
