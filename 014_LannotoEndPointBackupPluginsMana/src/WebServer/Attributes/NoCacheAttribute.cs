namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Attributes
{
    using System;
    using System.Net.Http.Headers;
    using System.Web.Http.Filters;

    public class NoCacheAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            context.Response.Headers.CacheControl = context.Response.Headers.CacheControl ?? new CacheControlHeaderValue();
            context.Response.Headers.CacheControl.NoCache = true;
            context.Response.Headers.CacheControl.NoStore = true;
            context.Response.Headers.CacheControl.MustRevalidate = true;
            if (context.Response.Content != null)
            {
                // An Expires date in the past marks the content as already stale. Only responses
                // that have content get this header.
                context.Response.Content.Headers.Expires = DateTimeOffset.Now.AddHours(-12);
            }

            context.Response.Headers.Add("pragma", "no-cache");
        }
    }
}
