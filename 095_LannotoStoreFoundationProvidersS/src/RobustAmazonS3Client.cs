/*
 * S3 client that keeps the SDK's runtime pipeline but swaps its standard retry handler for
 * RobustRetryHandler, built from the client config, on top of the inherited Polly retries.
 */
using Lannoto.Store.Foundation.Providers.S3.Handlers;

using Amazon.Runtime;
using Amazon.Runtime.Internal;

namespace Lannoto.Store.Foundation.Providers.S3
{
    internal class RobustAmazonS3Client : ExtendedAmazonS3Client
    {
        public RobustAmazonS3Client(AWSCredentials credentials, ExtendedAmazonS3Config clientConfig)
            : base(credentials, clientConfig)
        {
        }

        protected override void CustomizeRuntimePipeline(RuntimePipeline pipeline)
        {
            // The base customization runs first so that the pipeline already holds the default
            // RetryHandler being replaced.
            base.CustomizeRuntimePipeline(pipeline);
            pipeline.ReplaceHandler<RetryHandler>(new RobustRetryHandler(Config));
        }
    }
}
