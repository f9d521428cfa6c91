/*
 * Carries the filters for a chart query: lists of backup location, cluster, host and virtual
 * machine ids, edition numbers, and a date range held as strings.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  using Lannoto.Common.Core;

  [DataContract]
  public class ChartQueryBrief
  {
    /// <summary>
    /// All five lists start empty, not null, so code building a query can add ids directly.
    /// </summary>
    public ChartQueryBrief()
    {
      this.BackupLocationIds = new List<string>();
      this.ClusterIds = new List<string>();
      this.HostIds = new List<string>();
      this.VirtualMachineIds = new List<string>();
      this.Editions = new List<int>();
    }

    [DataMember]
    public List<string> BackupLocationIds { get; set; }

    [DataMember]
    public List<string> ClusterIds { get; set; }

    [DataMember]
    public List<string> HostIds { get; set; }

    [DataMember]
    public List<string> VirtualMachineIds { get; set; }

    [DataMember]
    public List<int> Editions { get; set; }

    [DataMember]
    public string DateFrom { get; set; }

    [DataMember]
    public string DateTo { get; set; }
  }
}
