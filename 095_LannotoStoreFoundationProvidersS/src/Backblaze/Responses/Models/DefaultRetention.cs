/*
 * Data contract for a default retention, whose mode and period are both held as unparsed strings.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models
{
  [DataContract]
  internal class DefaultRetention
  {
    [DataMember( Name = "mode" )]
    public string Mode
    {
      get; set;
    }

    [DataMember( Name = "period" )]
    public string Period
    {
      get; set;
    }
  }
}
