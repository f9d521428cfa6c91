/*
 * Describes one Cmc instance through ICmcInstance: label, version, connection details, an exclude
 * flag, and connection-attempt tracking through the last attempt time and an error count.
 */
namespace Lannoto.Contracts.Dto
{
  using System;
  using System.Runtime.Serialization;

  [Serializable]
  [DataContract]
  public class CmcInstanceBrief : ICmcInstance
  {
    [DataMember]
    public string Label { get; set; }

    [DataMember]
    public string Version { get; set; }

    [DataMember]
    public DateTime? LastAttemptedConnect { get; set; }

    [DataMember]
    public int CommunicationErrorCount { get; set; }

    [DataMember]
    public bool Exclude { get; set; }

    [DataMember]
    public CmcConnectionBrief ConnectionDetails { get; set; }
  }
}
