/*
 * Data contract for one bucket entry. It holds identifiers, a type, a revision, lifecycle rules
 * and file-lock settings, each tied to its camelCase wire key through DataMember.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models
{
  [DataContract]
  internal class Bucket
  {
    [DataMember( Name = "accountId" )]
    public string AccountId
    {
      get; set;
    }

    [DataMember( Name = "bucketId" )]
    public string BucketId
    {
      get; set;
    }

    [DataMember( Name = "bucketName" )]
    public string BucketName
    {
      get; set;
    }
    
    [DataMember( Name = "bucketType" )]
    public string BucketType
    {
      get; set;
    }

    /// <summary>
    /// Typed as Object, so this payload has no fixed schema and is held in whatever shape the
    /// serializer produces.
    /// </summary>
    [DataMember( Name = "bucketInfo" )]
    public Object BucketInfo
    {
      get; set;
    }

    [DataMember( Name = "lifecycleRules" )]
    public List<LifecycleRules> LifecycleRules
    {
      get; set;
    }
    
    [DataMember( Name = "revision" )]
    public int Revision
    {
      get; set;
    }

    [DataMember( Name = "fileLockConfiguration" )]
    public FileLockConfiguration FileLockConfiguration
    {
      get; set;
    }
  }
}
