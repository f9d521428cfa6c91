// Stands in for Microsoft.AspNet.WebApi.Owin (System.Web.Http.Owin.dll): runs ASP.NET Web API inside an OWIN pipeline.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// Sends each request through an HttpServer built on the configuration. A request that no
        /// route matches goes on down the pipeline.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            // Web API looks for controllers in every loaded assembly; under Mono a type whose fields
            // name a class Mono lacks (System.Diagnostics.Eventing.Reader) throws while it is checked,
            // which would fail every request, so such a type is passed over.
            configuration.Services.Replace(typeof(System.Web.Http.Dispatcher.IHttpControllerTypeResolver),
                new System.Web.Http.Dispatcher.DefaultHttpControllerTypeResolver(type =>
                {
                    try
                    {
                        return type != null && type.IsClass && type.IsVisible && !type.IsAbstract && typeof(System.Web.Http.Controllers.IHttpController).IsAssignableFrom(type)
                            && type.Name.Length > "Controller".Length && type.Name.EndsWith("Controller", StringComparison.OrdinalIgnoreCase);
                    }
                    catch (TypeLoadException)
                    {
                        return false;
                    }
                }));
            var invoker = new HttpMessageInvoker(new HttpServer(configuration));
            return builder.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                var requestHeaders = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
                string host = requestHeaders.TryGetValue("Host", out string[] hosts) ? hosts[0] : "localhost";
                string query = (string)env["owin.RequestQueryString"];
                var uri = new Uri($"{env["owin.RequestScheme"]}://{host}{env["owin.RequestPath"]}{(string.IsNullOrEmpty(query) ? "" : "?" + query)}");
                var request = new HttpRequestMessage(new HttpMethod((string)env["owin.RequestMethod"]), uri)
                {
                    Content = new StreamContent((Stream)env["owin.RequestBody"])
                };
                foreach (var header in requestHeaders)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                bool isLocal = env.TryGetValue("server.IsLocal", out object local) && (bool)local;
                request.Properties["MS_IsLocal"] = new Lazy<bool>(() => isLocal);
                request.Properties["MS_OwinContext"] = new Microsoft.Owin.OwinContext(env);

                // The request is sent with CancellationToken.None, so a client that drops the
                // connection does not cancel it here; the library's own adapter passes the OWIN
                // call's cancellation token instead.
                HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None);
                if (request.Properties.ContainsKey("MS_NoRouteMatched"))
                {
                    await next(env);
                    return;
                }
                env["owin.ResponseStatusCode"] = (int)response.StatusCode;
                var responseHeaders = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
                var contentHeaders = response.Content?.Headers.AsEnumerable() ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>();
                foreach (var header in response.Headers.Concat(contentHeaders))
                {
                    responseHeaders[header.Key] = header.Value.ToArray();
                }
                if (response.Content != null)
                {
                    byte[] content = await response.Content.ReadAsByteArrayAsync();
                    responseHeaders["Content-Length"] = new[] { content.Length.ToString() };
                    await ((Stream)env["owin.ResponseBody"]).WriteAsync(content, 0, content.Length);
                }
            }));
        }
    }
}
