/*
 * Carries two serializable Boolean flags, CheckForFuture and WaitSevenDays, each false unless set.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class UpdateGlobalsBrief
  {
    [DataMember]
    public Boolean CheckForFuture { get; set; }
    [DataMember]
    public Boolean WaitSevenDays { get; set; }
  }
}
