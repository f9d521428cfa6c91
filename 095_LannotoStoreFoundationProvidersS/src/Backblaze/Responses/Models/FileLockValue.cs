/*
 * Data contract for lock settings: whether file lock is enabled, and the DefaultRetention nested
 * under FileLockConfiguration.Value.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Providers.S3.Backblaze.Responses.Models
{
  [DataContract]
  internal class FileLockValue
  {
    [DataMember( Name = "defaultRetention" )]
    public DefaultRetention DefaultRetention
    {
      get; set;
    }

    [DataMember( Name = "isFileLockEnabled" )]
    public bool IsFileLockEnabled
    {
      get; set;
    }
  }
}
