/*
 * Shared helpers for the API controllers: one turns a status code, an optional object and cookies
 * into a JSON HTTP response, and the other builds a UserSessionBrief snapshot. The snapshot is
 * assembled from several agent service queries for product version, backup settings, license and
 * recent job history. GetSession makes these calls one after another and lets any exception reach
 * the calling action.
 */
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Session;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using Lannoto.PhysicalBackup.Mappers;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web.Http;

namespace Lannoto.PhysicalBackup.Controllers
{
    public class BaseController : ApiController
    {
        /// <summary>
        /// The response is built by hand so that cookies can be attached to it. When content is
        /// null the response has no body; otherwise the object is serialized with Json.NET as UTF-8
        /// application/json.
        /// </summary>
        internal IHttpActionResult GenerateResponse(HttpStatusCode responseCode, object content, List<CookieHeaderValue> cookies)
        {
            var response = new HttpResponseMessage(responseCode);

            if (content != null)
            {
                response.Content = new StringContent(
                    JsonConvert.SerializeObject(content),
                    Encoding.UTF8,
                    "application/json");
            }

            response.Headers.AddCookies(cookies);

            return this.ResponseMessage(response);
        }

        /// <summary>
        /// Each GetHistory call asks for page size 1 and page index 0, so the result only shows
        /// whether at least one entry of that job type exists. HasRestore is true only when both
        /// restore histories came back and either of them has an entry.
        /// </summary>
        internal UserSessionBrief GetSession(Contracts.Interfaces.IAgentService agentService, IPublicRequestData publicRequestData)
        {
            var productVersion = agentService.RetrieveProductVersion().Data;

            var backupSettings = agentService.GetBackupSettings().Data;

            bool isConfigured = backupSettings != null &&
               backupSettings.BackupLocationDetails.LocationType != WindowsAgent.Contracts.Data.LocationType.Unknown;

            var licenseInfo = agentService.RetrieveLicenseInformation().Data;

            var b2bHistory = agentService.GetHistory(1, 0, Contracts.Data.JobOperationTypes.Backup)
                .Data;

            var offsiteHistory = agentService.GetHistory(1, 0, Contracts.Data.JobOperationTypes.OffsiteRestore)
                .Data;
            var localHistory = agentService.GetHistory(1, 0, Contracts.Data.JobOperationTypes.Restore)
                .Data;

            return new UserSessionBrief
            {
                Username = publicRequestData.Username,
                DisplayName = publicRequestData.DisplayName,
                ProductVersion = productVersion,
                IsConfigured = isConfigured,
                LicenseInfo = LicenseMapper.ToLicenseDetailsBrief(licenseInfo),
                FirstBackupDone = (b2bHistory != null && b2bHistory.OperationHistoryList.Any()),
                HasRestore = (offsiteHistory != null && localHistory != null) && (offsiteHistory.OperationHistoryList.Any() || localHistory.OperationHistoryList.Any())
            };
        }
    }
}
