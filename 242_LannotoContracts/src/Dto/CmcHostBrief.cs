/*
 * Summarizes one host within a Cmc instance: its identity and address, connection failure reason
 * and reconnect flag, and cluster name. It also carries license and version details, plus a status
 * with last and last successful times for both backups and offsite copies.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  [DataContract]
  public class CmcHostBrief
  {
    [DataMember]
    public string ID { get; set; }

    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public int HostType { get; set; }

    [DataMember]
    public string HostLabel { get; set; }

    [DataMember]
    public string HostAddress { get; set; }

    [DataMember]
    public int FailedHostConnectionReason { get; set; }

    [DataMember]
    public bool ReconnectRequired { get; set; }

    [DataMember]
    public string ClusterName { get; set; }

    [DataMember]
    public LicenseDetailsBrief LicenseDetails { get; set; }

    [DataMember]
    public CmcVersionDetailsBrief VersionDetails { get; set; }

        /// <summary>
        /// BackupStatus and OffsiteCopyStatus are bare ints and the time fields are strings, so
        /// their meaning and format are set by whoever fills them.
        /// </summary>
        [DataMember]
    public int BackupStatus { get; set; }

    [DataMember]
    public string LastSuccessfulBackupTime { get; set; }

    [DataMember]
    public string LastBackupTime { get; set; }

    [DataMember]
    public int OffsiteCopyStatus { get; set; }

    [DataMember]
    public string LastSuccessfulOffsiteCopyTime { get; set; }

    [DataMember]
    public string LastOffsiteCopyTime { get; set; }
  }
}
