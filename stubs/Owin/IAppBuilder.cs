// Stands in for the Owin package (Owin.dll, OWIN 1.0): the IAppBuilder that middleware is registered on.
using System.Collections.Generic;

namespace Owin
{
    /// <summary>
    /// Collects the pipeline. A middleware is a Func&lt;AppFunc, AppFunc&gt; (AppFunc =
    /// Func&lt;IDictionary&lt;string, object&gt;, Task&gt;): given the next step it returns its own,
    /// which handles one request's OWIN environment ("owin.RequestPath", "owin.ResponseBody", ...).
    /// Steps run in the order they were added.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);
    }
}
