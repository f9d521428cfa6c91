/*
 * Gathers the inputs for freeing space in one virtual machine's backups: host and cluster, the
 * machine's restore details, the backup location, what to delete, and timing, account and folder
 * context.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class VirtualMachineFreeSpaceBrief
  {
    [DataMember]
    public String HostId { get; set; }
    [DataMember]
    public VirtualMachineRestoreDetailsBrief VirtualMachine { get; set; }
    [DataMember]
    public String SourcePath { get; set; }
    [DataMember]
    public String DeleteFrom { get; set; }
    [DataMember]
    public BackupLocationBrief BackupLocation { get; set; }
    [DataMember]
    public Boolean DeleteAll { get; set; }
    [DataMember]
    public Boolean IsPrimary { get; set; }
    [DataMember]
    public Int32 VersionFormat { get; set; }
    [DataMember]
    public String RealmId { get; set; }
    [DataMember]
    public String CustomerId { get; set; }
    [DataMember]
    public String RootFolderName { get; set; }
    [DataMember]
    public Int32 TimezoneOffset { get; set; }
    [DataMember]
    public String TimezoneId { get; set; }
    [DataMember]
    public String UtcTimeStamp { get; set; }
    [DataMember]
    public Boolean ShrinkDataFiles { get; set; }
    [DataMember]
    public String ClusterId { get; set; }

  }

}
