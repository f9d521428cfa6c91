/*
 * Serializable record of one file a job handles, pairing source and destination paths with an
 * action; the constructor starts ActionCode at Unknown until a caller sets it.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs
{
  [DataContract]
  public class JobFile : IIdentifiable
  {
    public JobFile()
    {
      this.ActionCode = ActionCode.Unknown;
    }

    [DataMember]
    public string ID { get; set; }

    [DataMember]
    public string SourceFilePath { get; set; }

    [DataMember]
    public string DestinationFilePath { get; set; }

    [DataMember]
    public ActionCode ActionCode { get; set; }
  }
}
