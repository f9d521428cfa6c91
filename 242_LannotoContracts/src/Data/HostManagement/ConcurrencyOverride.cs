using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
  /// <summary>
  /// The concurrency override.
  /// </summary>
  [DataContract]
  public class ConcurrencyOverride
  {
    /// <summary>
    /// The trigger refresh.
    /// </summary>
    [DataMember]
    public bool TriggerRefresh { get; set; }

    /// <summary>
    /// The primaries all hosts.
    /// </summary>
    [DataMember]
    public int PrimariesAllHosts { get; set; }

    /// <summary>
    /// The offsites all hosts.
    /// </summary>
    [DataMember]
    public int OffsitesAllHosts { get; set; }

    /// <summary>
    /// The primaries hosts.
    /// </summary>
    [DataMember]
    public Dictionary<string, int> PrimariesHosts { get; set; }

    /// <summary>
    /// The offsites hosts.
    /// </summary>
    [DataMember]
    public Dictionary<string, int> OffsitesHosts { get; set; }

    /// <summary>
    /// HyperVMaxConcurrency member variable.
    /// </summary>
    /// <see cref="HyperVMaxConcurrency"/>
    [DataMember]
    public int HyperVMaxConcurrency { get; set; }

    /// <summary>
    /// VmwareMaxConcurrency member variable.
    /// </summary>
    /// <see cref="VmwareMaxConcurrency"/>
    [DataMember]
    public int VmwareMaxConcurrency { get; set; }

    /// <summary>
    /// ProxmoxMaxConcurrency has no XML comment, unlike the matching Hyper-V and VMware limits
    /// above.
    /// </summary>
    [DataMember]
    public int ProxmoxMaxConcurrency { get; set; }

  }
}
