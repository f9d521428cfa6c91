/*
 * Name/value pair whose members serialize under the lowercase names "name" and "value".
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
  [DataContract]
  public class DataTablesParametersItem
  {
    [DataMember(Name = "name")]
    public string Name { get; set; }

    [DataMember(Name = "value")]
    public string Value { get; set; }
  }
}
