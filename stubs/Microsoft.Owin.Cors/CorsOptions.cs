// Stands in for Microsoft.Owin.Cors: answers cross-origin requests, here only with the allow-all policy.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>
        /// Any origin, method and header, with credentials.
        /// </summary>
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class CorsExtensions
    {
        /// <summary>
        /// Adds the allow headers to a request that carries an Origin, and answers its preflight
        /// (OPTIONS with Access-Control-Request-Method) itself.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder builder, CorsOptions options)
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => env =>
            {
                var requestHeaders = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
                if (!requestHeaders.TryGetValue("Origin", out string[] origin))
                {
                    return next(env);
                }
                var headers = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
                headers["Access-Control-Allow-Origin"] = origin;
                headers["Access-Control-Allow-Credentials"] = new[] { "true" };
                if ((string)env["owin.RequestMethod"] == "OPTIONS" && requestHeaders.TryGetValue("Access-Control-Request-Method", out string[] method))
                {
                    headers["Access-Control-Allow-Methods"] = method;
                    if (requestHeaders.TryGetValue("Access-Control-Request-Headers", out string[] requested))
                    {
                        headers["Access-Control-Allow-Headers"] = requested;
                    }
                    env["owin.ResponseStatusCode"] = 200;
                    return Task.FromResult(0);
                }
                return next(env);
            }));
        }
    }
}
