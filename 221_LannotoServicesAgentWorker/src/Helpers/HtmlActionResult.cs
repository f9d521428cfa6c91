/*
 * Wraps an HTML string as a Web API action result, building a response that carries the text as
 * UTF-8 text/html and is tied to the originating request.
 */
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public class HtmlActionResult : IHttpActionResult
    {
        public HtmlActionResult(
            HttpRequestMessage request,
            string content)
        {
            Request = request;
            Content = content;
        }

        public string Content { get; private set; }

        public HttpRequestMessage Request { get; private set; }

        public Task<HttpResponseMessage> ExecuteAsync(
            CancellationToken cancellationToken)
        {
            // The work is synchronous, so the cancellation token is not consulted and an already
            // completed task is returned.
            return Task.FromResult(ExecuteResult());
        }

        public HttpResponseMessage ExecuteResult()
        {
            var response = new HttpResponseMessage();

            // Null or whitespace content leaves the response without a body; its status is still
            // the default 200 OK.
            if (!string.IsNullOrWhiteSpace(Content))
            {
                response.Content = new StringContent(Content,
                    Encoding.UTF8,
                    "text/html");
            }

            response.RequestMessage = Request;

            return response;
        }
    }
}
