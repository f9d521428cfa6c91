/*
 * Data contract carrying only the job ID of a last operation.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
  [DataContract]
  public class LastOperationInfo
  {
    [DataMember]
    public string JobId { get; set; }
  }
}
