/*
 * Pairs a virtual disk's id with its path; the id here is an int, while VirtualDiskContentsBrief
 * holds it as a string.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Runtime.Serialization;
  
  #region UI.Mod

  #endregion

  [DataContract]
  public class VirtualDiskInfoBrief
  {
    #region Serializable Properties

	  [DataMember] 
    public int VirtualDiskId{ get; set; }

    [DataMember] 
    public string VirtualDiskPath { get; set; }

    #endregion
  }
}
