/*
 * Pairs a virtual disk id, held as a string, with a directory path inside that disk; it holds no
 * logic.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Runtime.Serialization;
  
  #region UI.Mod

  #endregion

  [DataContract]
  public class VirtualDiskContentsBrief
  {
    #region Serializable Properties

    [DataMember] 
    public string VirtualDiskId { get; set; }

    [DataMember] 
    public string DirectoryPath { get; set; }

    #endregion
  }
}
