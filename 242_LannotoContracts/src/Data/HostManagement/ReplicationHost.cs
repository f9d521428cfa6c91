/*
 * Data contract naming a replication host by ID and name, with its host type and a flag marking it
 * as the default.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.HostManagement
{
  [DataContract]
  public class ReplicationHost
  {
    [DataMember]
    public string HostId { get; set; }

    [DataMember]
    public string HostName { get; set; }

    [DataMember]
    public HostType HostType { get; set; }

    [DataMember]
    public bool IsDefault { get; set; }
  }
}
