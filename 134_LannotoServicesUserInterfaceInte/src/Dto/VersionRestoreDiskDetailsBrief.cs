/*
 * Describes one disk for a version restore: its platform and backup file names, source path,
 * parent and root flags, and an Int32 NotSupportedReason code.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class VersionRestoreDiskDetailsBrief
  {
    [DataMember]
    public String PlatformFilename { get; set; }
    [DataMember]
    public Boolean IsParent { get; set; }
    [DataMember]
    public Boolean IsRoot { get; set; }
    [DataMember]
    public Int32 NotSupportedReason { get; set; }
    [DataMember]
    public String BackupFilename { get; set; }
    [DataMember]
    public String SourceFilePath { get; set; }
  }
}
