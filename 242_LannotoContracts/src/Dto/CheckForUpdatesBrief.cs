/*
 * Reports an update check: current and candidate version strings, a RequiresUpdate flag, a
 * download link and description, shared update globals, and whether the check was manual.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  [DataContract]
  public class CheckForUpdatesBrief
  {
    [DataMember]
    public UpdateGlobalsBrief UpdateGlobals { get; set; }

    [DataMember]
    public string CurrentVersion { get; set; }

    [DataMember]
    public string VersionCandidate { get; set; }

    [DataMember]
    public bool RequiresUpdate { get; set; }

    [DataMember]
    public string DownloadLink { get; set; }

    [DataMember]
    public string Description { get; set; }

    [DataMember]
    public bool ManualCheck { get; set; }
  }
}
