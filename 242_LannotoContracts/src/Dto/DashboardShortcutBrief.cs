/*
 * Describes one dashboard shortcut: its step number and step text, display text, caption, and a
 * status held as an int.
 */
namespace Lannoto.Contracts.Dto
{
  using System.Runtime.Serialization;

  [DataContract]
  public class DashboardShortcutBrief
  {
    [DataMember]
    public int Step { get; set; }

    [DataMember]
    public string StepText { get; set; }

    [DataMember]
    public string Text { get; set; }

    [DataMember]
    public int Status { get; set; }

    [DataMember]
    public string Caption { get; set; }
  }
}
