/*
 * Carries two global update options as plain flags, CheckForFuture and WaitSevenDays, both false
 * by default.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System;
  using System.Runtime.Serialization;
  
  #region UI.Mod

  #endregion

  [DataContract]
  public class UpdateGlobalsBrief
  {
    #region Serializable Properties

	  [DataMember] 
    public bool CheckForFuture { get; set; }

    [DataMember] 
    public bool WaitSevenDays { get; set; }

    #endregion
  }
}
