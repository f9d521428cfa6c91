// Stands in for Microsoft.AspNet.Cors (System.Web.Cors.dll): the CORS policy a server answers cross-origin requests with.
using System.Collections.Generic;

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }

        public bool AllowAnyMethod { get; set; }

        public bool AllowAnyOrigin { get; set; }

        /// <summary>
        /// The origins allowed when AllowAnyOrigin is false.
        /// </summary>
        public IList<string> Origins { get; } = new List<string>();

        public bool SupportsCredentials { get; set; }
    }
}
