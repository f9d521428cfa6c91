/*
 * Checks that a traced AmazonS3Exception carries its service details into the text output. It
 * first registers the renderers found in the S3 provider's assembly, then routes one Tracer.Error
 * call into a private source that writes to a StringWriter. Finally it looks for each field name
 * and its value in that text.
 */
using System;
using System.IO;
using System.Net;
using Amazon.Runtime;
using Amazon.S3;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Tracing.Observers;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Foundation.Providers.S3;
using Xunit;

namespace Store.Tests
{
    public class S3ProviderTests
    {
        [Fact]
        public void S3ErrorsAreTracedWithTheirServiceDetails()
        {
            using (var container = FactoryManager.Instance.RendererContainerFactory.Create())
            {
                // Without these renderers the exception would be written without its S3 fields.
                container.Instance.AddRenderersForAssembly(typeof(ExtendedAmazonS3Config).Assembly);
            }

            var output = new StringWriter();
            using (var source = new TraceSource("S3ProviderTests", register: false))
            using (source.TraceItems.Subscribe(new TextWriterObserver(output, leaveOpen: true)))
            using (new ScopedTraceSource(source))
            {
                Tracer.Error("s3 failed", new AmazonS3Exception("nope", ErrorType.Sender, "NoSuchKey", "req2", HttpStatusCode.NotFound), this);
            }

            string text = output.ToString();
            // Error code, request id and HTTP status must each appear with their value.
            foreach (string expected in new[] { "ErrorCode", "NoSuchKey", "RequestId", "req2", "StatusCode", "NotFound" })
            {
                Assert.Contains(expected, text);
            }
        }
    }
}
