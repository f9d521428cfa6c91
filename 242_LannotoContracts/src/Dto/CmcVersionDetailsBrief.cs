/*
 * Wraps the version string carried as CmcHostBrief.VersionDetails.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  [DataContract]
  public class CmcVersionDetailsBrief
  {
    [DataMember]
    public string Version { get; set; }
  }
}
