/*
 * Names the two callback kinds an agent service event reports.
 */
using System.Runtime.Serialization;

namespace Lannoto.Agent.Interface.Data
{
  [DataContract]
  public enum AgentServiceEventType
  {
    [EnumMember]
    MessageEventCallback,
    [EnumMember]
    StatusEventCallback
  }
}
