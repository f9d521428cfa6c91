/*
 * Data contract for the result of connecting to a host: the machine name and version it reported,
 * plus a reason when the connection failed.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.HostManagement
{
  [DataContract]
  public class HostConnectionResponse
  {
    [DataMember]
    public string MachineName { get; set; }
    [DataMember]
    public string Version { get; set; }
    [DataMember]
    public FailedHostConnectionReason FailedHostConnectionReason { get; set; }
  }
}
