/*
 * Serializable pair of an identifier and a description for one drive letter.
 */
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore
{
  [DataContract]
  public class DriveLetterInfo
  {
    [DataMember]
    public string Id { get; set; }

    [DataMember]
    public string Description { get; set; }
  }
}
