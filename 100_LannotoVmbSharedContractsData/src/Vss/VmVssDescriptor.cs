using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Vss
{
  /// <summary>
  /// One entry per file of a VM, pairing its original path with where that file is read from inside
  /// the VSS snapshot.
  /// </summary>
  [DataContract]
  public class FileLocationDetails
  {
    [DataMember]
    public string OriginalFilePath;

    /// <summary>
    /// The file path to the file in the VSS formatted with things such as HarddiskVolumeShadowCopy
    /// </summary>
    [DataMember]
    public string VssFilePath;

    [DataMember]
    public VssLocationType LocationType;

    /// <summary>
    /// The root where the file is located - eg. Hyper-V data root, cluster root etc (in the original path)
    /// </summary>
    [DataMember]
    public string LocationRoot;

    [DataMember]
    public bool AddedExclusivelyByVss;

    [DataMember]
    public bool AutoRecoveryFile;

    [DataMember]
    public Guid VssSnapshot;

    [DataMember]
    public string VssRoot;

    [DataMember]
    public string VssVolume;

    [DataMember]
    public Guid VssSnapshotSet;

    [DataMember]
    public DateTime VssTime;
  }

  /// <summary>
  /// Snapshot view of one VM: its details plus the location of every file captured for it.
  /// </summary>
  [DataContract]
  public class VmVssDescriptor
  {
    [DataMember]
    public string VmId;

    [DataMember]
    public VirtualMachineBase VirtualMachineDetails;

    [DataMember]
    public List<FileLocationDetails> FileLocationDetails;

    [DataMember]
    public bool GetXmlFilesFailedWithExclusionsPresent;
  }
}
