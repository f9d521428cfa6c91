// Stands in for Microsoft.AspNet.Cors (System.Web.Cors.dll): the CORS policy a server answers cross-origin requests with.
namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }

        public bool AllowAnyMethod { get; set; }

        public bool AllowAnyOrigin { get; set; }

        public bool SupportsCredentials { get; set; }
    }
}
