// Stands in for Microsoft.Owin.Cors: answers cross-origin requests with the policy its options resolve.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        /// <summary>
        /// Any origin, method and header, with credentials.
        /// </summary>
        public static CorsOptions AllowAll { get; } = new CorsOptions
        {
            PolicyProvider = new CorsPolicyProvider
            {
                PolicyResolver = env => Task.FromResult(new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, AllowAnyOrigin = true, SupportsCredentials = true })
            }
        };

        public CorsPolicyProvider PolicyProvider { get; set; }
    }

    public class CorsPolicyProvider
    {
        /// <summary>
        /// Resolves the policy for a request, given its OWIN environment.
        /// </summary>
        public Func<IDictionary<string, object>, Task<CorsPolicy>> PolicyResolver { get; set; }
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class CorsExtensions
    {
        /// <summary>
        /// Adds the allow headers the policy grants to a request whose Origin it allows (any, or
        /// one of its Origins), and answers its preflight (OPTIONS with
        /// Access-Control-Request-Method) itself.
        /// </summary>
        public static IAppBuilder UseCors(this IAppBuilder builder, CorsOptions options)
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                var requestHeaders = (IDictionary<string, string[]>)env["owin.RequestHeaders"];
                CorsPolicy policy = options.PolicyProvider?.PolicyResolver == null ? null : await options.PolicyProvider.PolicyResolver(env);
                if (policy == null || !requestHeaders.TryGetValue("Origin", out string[] origin) || !(policy.AllowAnyOrigin || policy.Origins.Contains(origin[0])))
                {
                    await next(env);
                    return;
                }
                var headers = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
                headers["Access-Control-Allow-Origin"] = policy.SupportsCredentials || !policy.AllowAnyOrigin ? origin : new[] { "*" };
                if (policy.SupportsCredentials)
                {
                    headers["Access-Control-Allow-Credentials"] = new[] { "true" };
                }
                if ((string)env["owin.RequestMethod"] == "OPTIONS" && requestHeaders.TryGetValue("Access-Control-Request-Method", out string[] method))
                {
                    if (policy.AllowAnyMethod)
                    {
                        headers["Access-Control-Allow-Methods"] = method;
                    }
                    if (policy.AllowAnyHeader && requestHeaders.TryGetValue("Access-Control-Request-Headers", out string[] requested))
                    {
                        headers["Access-Control-Allow-Headers"] = requested;
                    }
                    env["owin.ResponseStatusCode"] = 200;
                    return;
                }
                await next(env);
            }));
        }
    }
}
