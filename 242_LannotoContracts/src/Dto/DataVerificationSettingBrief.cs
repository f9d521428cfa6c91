/*
 * Carries one flag saying whether data verification is enabled.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  [DataContract]
  public class DataVerificationSettingBrief
  {
    [DataMember]
    public bool DataVerificationSettingEnabled { get; set; }
  }
}
