/*
 * Describes one upcoming event: its start as a DateTime plus two preformatted strings, operation
 * and summary text, and a highlight flag.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
  [DataContract]
  public class UpcomingEventBrief
  {
    [DataMember]
    public DateTime EventStart { get; set; }
    [DataMember]
    public String EventStartString { get; set; }
    [DataMember]
    public String EventStartHumanize { get; set; }
    [DataMember]
    public String EventOperation { get; set; }
    [DataMember]
    public String EventSummary { get; set; }
    [DataMember]
    public Boolean Highlighted { get; set; }
    /// <summary>
    /// Not initialized, so it stays null unless set.
    /// </summary>
    [DataMember]
    public List<String> VirtualMachineNames { get; set; }
  }
}
