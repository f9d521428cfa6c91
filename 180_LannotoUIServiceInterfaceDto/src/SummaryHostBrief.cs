/*
 * Summarises one host for the UI: its id, cluster membership, name, label and address, and whether
 * local and offsite backup are configured. It also holds the virtual machines on the host and UI
 * flags for filtering, selection and discovery in progress.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  
  #region UI.Mod
  #endregion

  [DataContract]
  public class SummaryHostBrief
  {
    #region Serializable Properties

    [DataMember] 
    public string Id { get; set; }

    [DataMember]
    public string ClusterId { get; set; }

    [DataMember]
    public string ClusterName { get; set; }

    [DataMember]
    public int ClusterType { get; set; }

    [DataMember] 
    public int HostType { get; set; }

    [DataMember] 
    public string HostName { get; set; }

    [DataMember] 
    public string HostLabel { get; set; }

    [DataMember] 
    public string HostAddress { get; set; }

    [DataMember] 
    public bool HasLocalConfigured { get; set; }

    [DataMember] 
    public bool HasOffsiteConfigured { get; set; }

    [DataMember] 
    public List<SummaryVirtualMachineBrief> VirtualMachines { get; set; }

    [DataMember] 
    public bool FilteredOut { get; set; }

    [DataMember]
    public bool Selected { get; set; }

    [DataMember]
    public bool DiscoveryInProgress { get; set; }

    /// <summary>
    /// Starts VirtualMachines empty so callers can add to it at once; ClusterType and HostType stay
    /// 0 until set.
    /// </summary>
    public SummaryHostBrief()
    {
      VirtualMachines = new List<SummaryVirtualMachineBrief>();
    }
    #endregion
  }  
}
