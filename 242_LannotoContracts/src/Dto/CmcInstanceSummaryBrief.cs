/*
 * Presents one Cmc instance through ICmcInstance, with the same label, version, exclude flag and
 * connection details as CmcInstanceBrief but no attempt tracking. It adds its hosts, connection
 * and backup location status ints, and a last-update string.
 */
namespace Lannoto.Contracts.Dto
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  [DataContract]
  public class CmcInstanceSummaryBrief : ICmcInstance
  {
    [DataMember]
    public string Label { get; set; }

    [DataMember]
    public string Version { get; set; }

    [DataMember]
    public bool Exclude { get; set; }

    [DataMember]
    public CmcConnectionBrief ConnectionDetails { get; set; }

    [DataMember]
    public List<CmcHostBrief> Hosts { get; set; }

    [DataMember]
    public int ConnectionStatus { get; set; }

    [DataMember]
    public int BackupLocationStatus { get; set; }

    [DataMember]
    public string LastUpdate { get; set; }

  }
}
