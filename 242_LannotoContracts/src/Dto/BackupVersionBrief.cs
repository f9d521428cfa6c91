/*
 * Describes one backup version as a serializable data contract: its timestamp in several string
 * forms with timezone data, the location it lives in, hash links to the preceding version, and how
 * it was stored (compression, encryption, partition, disk details, consistency type). No member is
 * derived from another, and every value is whatever the producer assigns. So TimeStamp,
 * FormattedTimeStamp, UtcTimeStamp and FileNameFriendlyTimeStamp can disagree if only some of them
 * are updated.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  using Lannoto.Common.Core;

  [DataContract]
  public class BackupVersionBrief
  {
    public BackupVersionBrief()
    {
      // BackupLocation is created up front, so a new instance can have location fields assigned
      // without a null check. DiskDetails gets no such default and stays null until it is
      // assigned.
      this.BackupLocation = new BackupLocationBrief();
    }

    [DataMember]
    public string TimeStamp { get; set; }

    [DataMember]
    public bool IsProtected { get; set; }

    [DataMember]
    public string FormattedTimeStamp { get; set; }

    [DataMember]
    public string UtcTimeStamp { get; set; }

    [DataMember]
    public int TimezoneOffset { get; set; }

    [DataMember]
    public string TimezoneId { get; set; }

    [DataMember]
    public int VersionFormat { get; set; }

    [DataMember]
    public string CustomerId { get; set; }

    [DataMember]
    public string FileNameFriendlyTimeStamp { get; set; }

    /// <summary>
    ///   The Id.
    /// </summary>
    [DataMember]
    public string Id { get; set; }

    /// <summary>
    ///   The Label.
    /// </summary>
    [DataMember]
    public string Label { get; set; }

    [DataMember]
    public string BackupIcon { get; set; }

    [DataMember]
    public string LocationIcon { get; set; }

    [DataMember]
    public string LocationDescription { get; set; }

    [DataMember]
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Ec of this EcVersion
    /// </summary>
    [DataMember]
    public string EcHash { get; set; }

    /// <summary>
    /// Ec of previous EcVersion, if null then this this is the oldest EcVersion
    /// </summary>
    [DataMember]
    public string PreviousEcHash { get; set; }

    /// <summary>
    ///   The PreviousTimestamp.
    /// </summary>
    [DataMember]
    public string PreviousTimestamp { get; set; }

    /// <summary>
    ///   The BackupLocation.
    /// </summary>
    [DataMember]
    public BackupLocationBrief BackupLocation { get; set; }

    [DataMember]
    public string SourcePath { get; set; }

    [DataMember]
    public string DedupServiceId { get; set; }

    [DataMember]
    public int Compression { get; set; }

    [DataMember]
    public int EncryptionAlgo { get; set; }

    [DataMember]
    public string KeyCheckValue { get; set; }

    [DataMember]
    public string EncodedPartition { get; set; }

    [DataMember]
    public List<VersionRestoreDiskDetailsBrief> DiskDetails { get; set; }

    [DataMember]
    public int ConsistencyType { get; set; }

    [DataMember]
    public int CdpBackupHistoryType { get; set; }

    /// <summary>
    /// Held as a single string that this class never parses, so any reader must know its format.
    /// </summary>
    [DataMember]
    public string SerializedBackupVersionExtraInfo { get; set; }
  }
}
