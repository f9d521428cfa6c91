/*
 * Extends the AWS SDK S3 client so that a fixed set of synchronous operations run through a shared
 * Polly retry policy. It also records the endpoint of the first request so that clock-skew
 * correction can be looked up for that endpoint. Each operation method sets its marshaller and
 * unmarshaller and hands the request to InvokeWithRetries, which wraps the SDK's Invoke. The
 * endpoint is captured by a BeforeRequestEvent handler that removes itself once it has seen one,
 * so Endpoint, GetClockCorrection and GetCorrectedUtcNow depend on at least one request having
 * been sent.
 */
using System;
using System.Net;
using System.Reflection;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Internal;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Model.Internal.MarshallTransformations;
using Lannoto.Common.Tracing;
using Polly;
using Polly.Contrib.WaitAndRetry;

namespace Lannoto.Store.Foundation.Providers.S3
{
    public class ExtendedAmazonS3Client : AmazonS3Client
    {
        /// <summary>
        /// Null until the first request with a known endpoint is sent; it is set once, by
        /// TrapFirstRequest.
        /// </summary>
        private Uri _endpoint;

        public ExtendedAmazonS3Client(AWSCredentials credentials, ExtendedAmazonS3Config clientConfig)
            : base(credentials, clientConfig)
        {
            // Subscribed in the constructor so that the very first request is observed.
            BeforeRequestEvent += TrapFirstRequest;
        }

        private static Policy CreateExponentialPolicy()
        {
            // Ten retries with decorrelated jitter around a one-second median first delay, so a
            // single call makes at most eleven attempts.
            var delay = Backoff.DecorrelatedJitterBackoffV2(TimeSpan.FromSeconds(1), 10);

            // HandleInner and OrInner match the exception itself or one wrapped inside it.
            // Cancelled requests and TLS channel failures are retried whether they surface as a
            // WebException or only in an AmazonServiceException message.
            return Policy.HandleInner<WebException>(ex => ex.Status == WebExceptionStatus.RequestCanceled
                                                          || ex.Status == WebExceptionStatus.SecureChannelFailure)
                         .OrInner<AmazonServiceException>(ex => ex.Message.Contains("RequestCanceled")
                                                             || ex.Message.Contains("SecureChannelFailure"))
                         .OrInner<AmazonUnmarshallingException>(aex => aex.StatusCode == HttpStatusCode.OK)
                         .WaitAndRetry(delay, (exception, counter) => 
                         {
                             // Logs each retry with its attempt counter, starting at 1, together
                             // with the exception that caused it.
                             Tracer.Info($"Retry: {counter}", exception, MethodInfo.GetCurrentMethod());
                         });
        }

        /// <summary>
        /// Static, so every client in the process shares this one policy; once retries are
        /// exhausted the last exception propagates to the caller.
        /// </summary>
        private static readonly Policy PollyPolicy = CreateExponentialPolicy();

        private TResponse InvokeWithRetries<TResponse>(AmazonWebServiceRequest request,
                                                       InvokeOptionsBase options)
            where TResponse : AmazonWebServiceResponse
        {
            // Each retry repeats the full Invoke with the same request and options objects.
            return PollyPolicy
                   .Execute(()=>Invoke<TResponse>(request, options));
        }

        /// <summary>
        /// Every operation below has the same shape: it pairs the SDK's marshaller and unmarshaller
        /// for that operation and routes the call through InvokeWithRetries instead of the base
        /// client's direct invoke.
        /// </summary>
        public virtual GetBucketVersioningResponse GetBucketVersioning(GetBucketVersioningRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = GetBucketVersioningRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = GetBucketVersioningResponseUnmarshaller.Instance;

            return InvokeWithRetries<GetBucketVersioningResponse>(request, invokeOptions);
        }
        public virtual DeleteObjectResponse DeleteObject(DeleteObjectRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = DeleteObjectRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = DeleteObjectResponseUnmarshaller.Instance;

            return InvokeWithRetries<DeleteObjectResponse>(request, invokeOptions);
        }

        public virtual DeleteObjectsResponse DeleteObjects(DeleteObjectsRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = DeleteObjectsRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = DeleteObjectsResponseUnmarshaller.Instance;

            return InvokeWithRetries<DeleteObjectsResponse>(request, invokeOptions);
        }

        public virtual GetObjectResponse GetObject(GetObjectRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = GetObjectRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = GetObjectResponseUnmarshaller.Instance;

            return InvokeWithRetries<GetObjectResponse>(request, invokeOptions);
        }

        public virtual GetBucketLocationResponse GetBucketLocation(GetBucketLocationRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = GetBucketLocationRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = GetBucketLocationResponseUnmarshaller.Instance;

            return InvokeWithRetries<GetBucketLocationResponse>(request, invokeOptions);
        }

        public virtual GetObjectMetadataResponse GetObjectMetadata(GetObjectMetadataRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = GetObjectMetadataRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = GetObjectMetadataResponseUnmarshaller.Instance;

            return InvokeWithRetries<GetObjectMetadataResponse>(request, invokeOptions);
        }

        public virtual ListObjectsV2Response ListObjectsV2(ListObjectsV2Request request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = ListObjectsV2RequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = ListObjectsV2ResponseUnmarshaller.Instance;

            return InvokeWithRetries<ListObjectsV2Response>(request, invokeOptions);
        }

        public virtual ListVersionsResponse ListVersions(ListVersionsRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = ListVersionsRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = ListVersionsResponseUnmarshaller.Instance;

            return InvokeWithRetries<ListVersionsResponse>(request, invokeOptions);
        }

        public virtual PutObjectResponse PutObject(PutObjectRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = PutObjectRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = PutObjectResponseUnmarshaller.Instance;

            return InvokeWithRetries<PutObjectResponse>(request, invokeOptions);
        }

        public virtual PutObjectRetentionResponse PutObjectRetention(PutObjectRetentionRequest request)
        {
            var invokeOptions = new InvokeOptions();
            invokeOptions.RequestMarshaller = PutObjectRetentionRequestMarshaller.Instance;
            invokeOptions.ResponseUnmarshaller = PutObjectRetentionResponseUnmarshaller.Instance;

            return InvokeWithRetries<PutObjectRetentionResponse>(request, invokeOptions);
        }

        public Uri Endpoint => _endpoint;

        /// <summary>
        /// Ignores events that are not web service requests or that have no endpoint yet, so it
        /// keeps listening until one does. After capturing the endpoint it unsubscribes, so later
        /// requests skip this handler.
        /// </summary>
        private void TrapFirstRequest(object sender, RequestEventArgs args)
        {
            if (_endpoint == null)
            {
                if (args is WebServiceRequestEventArgs eargs)
                {
                    if (eargs.Endpoint != null)
                    {
                        _endpoint = eargs.Endpoint;
                        BeforeRequestEvent -= TrapFirstRequest;
                    }
                }
            }
        }

        /// <summary>
        /// Both lookups key the SDK's clock-skew data by the captured endpoint string, so call them
        /// only after a request has been sent, since Endpoint is null before that.
        /// </summary>
        public TimeSpan GetClockCorrection()
        {
            return CorrectClockSkew.GetClockCorrectionForEndpoint(Endpoint.ToString());
        }

        public DateTime GetCorrectedUtcNow()
        {
            return CorrectClockSkew.GetCorrectedUtcNowForEndpoint(Endpoint.ToString());
        }
    }
}
