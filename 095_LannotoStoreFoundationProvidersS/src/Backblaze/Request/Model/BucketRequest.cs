/*
 * Data contract for a request body: an account id, a bucket name and an array of bucket types,
 * each under its camelCase DataMember key.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Request.Model
{
  [DataContract]
  internal class BucketRequest
  {
    [DataMember( Name = "accountId" )]
    public string AccountId
    {
      get; set;
    }

    [DataMember( Name = "bucketName" )]
    public string BucketName
    {
      get; set;
    }

    [DataMember( Name = "bucketTypes" )]
    public string[] BucketTypes
    {
      get; set;
    }
  }
}
