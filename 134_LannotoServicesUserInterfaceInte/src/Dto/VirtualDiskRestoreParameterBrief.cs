/*
 * Carries what is needed to restore one virtual disk: its file and platform names, datastore name
 * and chosen path, a BackupLocationBrief destination and a mounted disk id.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class VirtualDiskRestoreParameterBrief
  {

    [DataMember]
    public String FileName { get; set; }
    [DataMember]
    public String PlatformFilename { get; set; }
    [DataMember]
    public String DatastoreName { get; set; }
    [DataMember]
    public String SelectedDestinationPath { get; set; }
    [DataMember]
    public BackupLocationBrief Destination { get; set; }
    [DataMember]
    public String MountedDiskId { get; set; }
  }
}
