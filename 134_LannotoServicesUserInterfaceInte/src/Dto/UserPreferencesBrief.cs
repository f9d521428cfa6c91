/*
 * Holds one user preference flag, AllowCdpOnVmware, explicitly initialized to false.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class UserPreferencesBrief
  {
    [DataMember]
    public Boolean AllowCdpOnVmware { get; set; } = false;
  }
}
