/*
 * Base for the agent's API controllers: it applies NoCache to their actions and offers two
 * helpers. One builds a raw response with JSON content and cookies; the other assembles the
 * session summary from the request data the filter filled.
 */
namespace Lannoto.EndPointBackup.Plugins.Agent.WebServer.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Web.Http;
    using Contracts.Data.Api;
    using Contracts.Interfaces;
    using Contracts.Interfaces.Session;
    using Newtonsoft.Json;
    using WebServer.Attributes;

    [NoCache]
    public class BaseController : ApiController
    {
        internal IHttpActionResult GenerateResponse(HttpStatusCode responseCode, object content, List<CookieHeaderValue> cookies)
        {
            HttpResponseMessage responseMessage = new HttpResponseMessage(responseCode);

            // Null content yields a response with no body, as SignIn uses for its 200 that carries
            // only cookies.
            if (content != null)
            {
                responseMessage.Content = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
            }

            responseMessage.Headers.AddCookies(cookies);

            return this.ResponseMessage(responseMessage);
        }

        internal UserSessionBrief GetSession(ICoreServiceAgent agentCoreService, IPublicRequestData publicRequestData)
        {
            string productVersion = agentCoreService.RetrieveProductVersion().Data;

            // DisplayName falls back to Username when the session has none.
            UserSessionBrief sessionBrief = new UserSessionBrief
            {
                Username = publicRequestData.Username,
                DisplayName = publicRequestData.DisplayName ?? publicRequestData.Username,
                ProductVersion = productVersion,
                MachineName = Environment.MachineName
            };
            return sessionBrief;
        }
    }
}
