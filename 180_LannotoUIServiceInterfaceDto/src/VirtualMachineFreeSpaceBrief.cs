/*
 * Bundles a host id, one virtual machine's restore details, a source path, a backup location and
 * delete options (DeleteFrom, DeleteAll, IsPrimary); with no constructor, both nested objects
 * start null.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Runtime.Serialization;

  public class VirtualMachineFreeSpaceBrief
  {
    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    public VirtualMachineRestoreDetailsBrief VirtualMachine { get; set; }

    [DataMember]
    public string SourcePath { get; set; }

    [DataMember]
    public string DeleteFrom { get; set; }

    [DataMember]
    public BackupLocationBrief BackupLocation { get; set; }

    [DataMember]
    public bool DeleteAll { get; set; }

    [DataMember]
    public bool IsPrimary { get; set; }
  }
}
