/*
 * Data contract that pairs a read-permission flag with a nested FileLockValue holding the lock
 * state and its default retention.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models
{
  [DataContract]
  internal class FileLockConfiguration
  {
    [DataMember( Name = "isClientAuthorizedToRead" )]
    public bool IsClientAuthorizedToRead
    {
      get; set;
    }

    [DataMember( Name = "value" )]
    public FileLockValue Value
    {
      get; set;
    }
  }
}
