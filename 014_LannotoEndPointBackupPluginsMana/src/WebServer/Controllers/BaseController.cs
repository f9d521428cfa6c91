/*
 * Serves as the base class for the API controllers here and puts [NoCache] on all of them. It adds
 * two helpers: one builds a raw response with an optional JSON body and cookies, and the other
 * assembles a user session summary from the service manager and the request data.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Attributes;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers
{
    [NoCache()]
    public class BaseController : ApiController
    {
        /// <summary>
        /// Builds the response message directly instead of using Ok or BadRequest, so that cookies
        /// can be attached.
        /// </summary>
        internal IHttpActionResult GenerateResponse(HttpStatusCode responseCode, object content, 
            List<CookieHeaderValue> cookies)
        {
            HttpResponseMessage response = new HttpResponseMessage(responseCode);

            if (content != null)
            {
                // Json.NET serializes the content as UTF-8 application/json, and null content
                // leaves the response with no body.
                response.Content = new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, "application/json");
            }

            response.Headers.AddCookies(cookies);
            return this.ResponseMessage(response);
        }

        internal UserSessionBrief GetSession(ICoreServiceManager coreServiceManager, IPublicRequestData publicRequestData)
        {
            // Neither retrieval's Outcome is checked, and their Data goes into the session
            // whatever it holds.
            string productVersion = coreServiceManager.RetrieveProductVersion().Data;

            LicenseInformation licenseInfo = coreServiceManager.RetrieveLicenseInformation().Data;

            // DisplayName falls back to Username only when it is null, so an empty display name is
            // kept as is.
            return new UserSessionBrief()
            {
                ProductVersion = productVersion,
                Username = publicRequestData.Username,
                DisplayName = (publicRequestData.DisplayName ?? publicRequestData.Username),
                LicenseInfo = LicenseMapper.ToLicenseDetailsBrief(licenseInfo)
            };
        }
    }
}
