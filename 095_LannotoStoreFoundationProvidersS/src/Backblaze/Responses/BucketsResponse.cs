/*
 * Data contract whose single member maps a reply's buckets array to a list of Bucket entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses
{
  [DataContract]
  internal class BucketsResponse
  {
    [DataMember( Name = "buckets" )]
    public List<Bucket> Buckets
    {
      get; set;
    }
  }
}
