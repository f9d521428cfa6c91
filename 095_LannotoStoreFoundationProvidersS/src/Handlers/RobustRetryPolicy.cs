using System.Linq;
using Amazon.Runtime;
using Amazon.S3.Internal;

namespace Lannoto.Store.Foundation.Providers.S3.Handlers
{
  internal class RobustRetryPolicy : AmazonS3RetryPolicy
  {
    /// <summary>
    /// Codes added to the SDK throttling set, so they get throttling retries rather than being
    /// failed right away.
    /// </summary>
    private static readonly string[] _additionalThrottlingErrorCodes =
    {
      "TemporarilyUnavailable" // seen in a POST request to a Backblaze endpoint, we will treat this as throttling and apply retries with all their glory
    };

    public RobustRetryPolicy( IClientConfig config ) : base( config )
    {
      // we are injecting more throttling error codes to get better retry behavior for transient errors reported by S3,
      // as there is not other way to inject additional error codes to Amazon.S3.Internal.AmazonS3RetryPolicy
      ThrottlingErrorCodes = ThrottlingErrorCodes.Union( _additionalThrottlingErrorCodes ).ToHashSet();
    }
  }
}
