using System;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

namespace Lannoto.Contracts.Data.HostManagement
{
  /// <summary>
  /// Only used for connecting to the svc store hostmanagement service, not the client. 
  /// Only contains fields required to serialize/deserialize in the string.
  /// Can add extra fields if needed. Maybe all fields is too much, unknown at time of writing.
  /// </summary>
  [DataContract]
  public class InfrastructureSummary
  {
    /// <summary>
    /// Each enum starts as Unknown so an object without these values set does not look like a real
    /// platform, node type or status.
    /// </summary>
    public InfrastructureSummary()
    {
      Platform = HostType.Unknown;
      NodeType = NodeType.Unknown;
      Status = InfrastructureStatus.Unknown;
    }

    [DataMember]
    public string Id { get; set; }

    [DataMember]
    public string ParentId { get; set; }

    [DataMember]
    public string Label { get; set; }

    [DataMember]
    public HostType Platform { get; set; }

    [DataMember]
    public NodeType NodeType { get; set; }

    [DataMember]
    public InfrastructureStatus Status { get; set; }

    /// <summary>
    /// LastUpdated is not nullable, so an unset value is DateTime.MinValue.
    /// </summary>
    [DataMember]
    public DateTime LastUpdated { get; set; }

    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public string MigratedClusterId { get; set; }

    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    public bool Configured { get; set; }
  }
}
