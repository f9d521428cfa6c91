using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using System;
using System.ServiceModel.Web;

namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
    public static class RequestHeaderManager
    {
        /// <summary>
        /// Copies the Authorization header into the connection details, removing a bearer
        /// prefix. A null connectionDetails is not checked and fails on assignment.
        /// </summary>
        public static void SetSessionToken(WebOperationContext webOperationContext,
            UiConnectionDetails connectionDetails)
        {
            if (webOperationContext == null)
                throw new ArgumentNullException(nameof(webOperationContext));

            var headers = webOperationContext.IncomingRequest.Headers;
            // Throws when the request carries no headers at all. When other headers exist but
            // Authorization is absent, the token is null and the StartsWith call below throws.
            if (!headers.HasKeys())
                throw new System.Collections.Generic.KeyNotFoundException();

            connectionDetails.SessionToken = headers["Authorization"];
            
            // The match ignores letter case, so a "Bearer " prefix is removed as well.
            if(connectionDetails.SessionToken.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
                connectionDetails.SessionToken = connectionDetails.SessionToken.Substring("bearer ".Length).Trim();
        }
    }
}
