/*
 * An SDK RetryHandler whose policy is a RobustRetryPolicy built from the given client config.
 */
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.S3.Internal;

namespace Lannoto.Store.Foundation.Providers.S3.Handlers
{
  internal class RobustRetryHandler : RetryHandler
  {
    public RobustRetryHandler( IClientConfig config ) : base( new RobustRetryPolicy( config ) )
    {
    }
  }
}
