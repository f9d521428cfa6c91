/*
 * Adds a synchronous retry layer to the Azure HTTP pipeline that reruns the rest of the pipeline
 * for two error answers. Each is identified by its status code plus the Code element in the XML
 * body. The Md5Mismatch policy wraps the ServerBusy policy. As a result, each of up to five
 * immediate Md5Mismatch retries restarts the full backoff sequence for ServerBusy.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using Lannoto.Common.Tracing;

using Azure;
using Azure.Core;
using Azure.Core.Pipeline;

using Polly;
using Polly.Contrib.WaitAndRetry;
using Polly.Retry;

namespace Lannoto.Store.Foundation.Providers.Azure
{
    internal class AzureRetryPolicy : HttpPipelinePolicy
    {
        private static readonly (int, string) Md5Mismatch = (400, "Md5Mismatch");
        private static readonly (int, string) ServerBusy = (503, "ServerBusy");

        public override void Process(HttpMessage message, ReadOnlyMemory<HttpPipelinePolicy> pipeline)
        {
            // The value returned by Execute is discarded; callers see whatever response the last
            // attempt left on the message.
            Policy.Wrap<Response>(RetryPolicy, RetryExponentialPolicy).Execute(() =>
            {
                ProcessNext(message, pipeline);
                return message.Response;
            });
        }

        public override ValueTask ProcessAsync(HttpMessage message, ReadOnlyMemory<HttpPipelinePolicy> pipeline)
        {
            // Any asynchronous send through this policy throws.
            throw new NotSupportedException();
        }

        private static RetryPolicy<Response> CreateRetryPolicy()
        {
            RetryPolicy<Response> policy = Policy
                .HandleResult<Response>(r => r.Status == Md5Mismatch.Item1 && IsError(r.Content.ToArray(), Md5Mismatch.Item2))
                .Retry(5,
                    (response, counter) =>
                    {
                        Tracer.Info(string.Format("Retry: {0} Failed error code {1}", counter, response.Result), System.Reflection.MethodBase.GetCurrentMethod());
                    });

            return policy;
        }
        private static RetryPolicy<Response> CreateExponentialPolicy()
        {
            // Produces ten waits doubling from one second, 1, 2, 4 and so on up to 512 seconds,
            // about 17 minutes in all.
            var delay = Backoff.ExponentialBackoff(TimeSpan.FromSeconds(1), retryCount: 10, factor: 2.0, fastFirst: false);

            RetryPolicy<Response> policy =
                Policy
                    .HandleResult<Response>(r => r.Status == ServerBusy.Item1 && IsError(r.Content.ToArray(), ServerBusy.Item2))
                    .WaitAndRetry(delay,
                        (response, counter) =>
                        {
                            Tracer.Info(string.Format("Retry: {0} Failed error code {1}", counter, response.Result), System.Reflection.MethodBase.GetCurrentMethod());
                        }
                        );
            return policy;
        }

        private RetryPolicy<Response> RetryPolicy = CreateRetryPolicy();
        private RetryPolicy<Response> RetryExponentialPolicy = CreateExponentialPolicy();

        /// <summary>
        /// Any failure while reading the code, such as a body without Code tags, counts as no
        /// match, so the response is not retried.
        /// </summary>
        private static bool IsError(byte[] content, string errorType)
        {
            try
            {
                return GetErrorCode(content).Equals(errorType);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string GetErrorCode(byte[] content)
        {
            string s = Encoding.UTF8.GetString(content);
            string first = "<Code>";
            string second = "</Code>";
            // Take a body that starts with an Error element, with the Code opening tag at index 7,
            // so index0 is 13. If the closing tag sits at 23, index1 is the length 10, and the
            // result is ServerBusy.
            int index0 = s.IndexOf(first) + first.Length;
            int index1 = s.IndexOf(second) - index0;
            return s.Substring(index0, index1);
        }
    }
}
