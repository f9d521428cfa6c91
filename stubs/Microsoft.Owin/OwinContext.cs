// Stands in for Microsoft.Owin's OwinContext: a request's OWIN environment, as the Web API host
// puts it into each request's properties under "MS_OwinContext".
using System.Collections.Generic;

namespace Microsoft.Owin
{
    public class OwinContext
    {
        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            Request = new OwinRequest(environment);
        }

        public IDictionary<string, object> Environment { get; }

        public OwinRequest Request { get; }
    }

    public class OwinRequest
    {
        private readonly IDictionary<string, object> environment;

        public OwinRequest(IDictionary<string, object> environment)
        {
            this.environment = environment;
        }

        /// <summary>
        /// The client's address ("server.RemoteIpAddress"), null when the host gives none.
        /// </summary>
        public string RemoteIpAddress => environment.TryGetValue("server.RemoteIpAddress", out object address) ? address as string : null;
    }
}
