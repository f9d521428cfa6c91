/*
 * Holds diagnostic preferences: a contact email address, whether to gather diagnostics and send
 * automatic error reports, and a seen flag.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  [DataContract]
  public class DiagnosticGlobalsBrief
  {
    [DataMember]
    public string EmailAddress { get; set; }

    [DataMember]
    public bool GatherDiagnostics { get; set; }

    [DataMember]
    public bool Seen { get; set; }

    [DataMember]
    public bool SendAutoErrorReport { get; set; }
  }
}
