/*
 * Declares the controller under the api/license route prefix. Its constructor receives the service
 * manager, logger, signaler, session provider and public request data, and keeps them in read-only
 * fields.
 */
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Attributes;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers
{
    [RoutePrefix("api/license")]
    public class LicenseController : BaseController
    {
        private readonly ICoreServiceManager coreServiceManager;
        private readonly ILogger logger;
        private readonly ISignalerManager signaler;
        private readonly ISessionProvider sessionProvider;
        private readonly IPublicRequestData publicRequestData;

        /// <summary>
        /// Dependencies are stored as given, without the null checks that the Cmc and Configuration
        /// controllers make.
        /// </summary>
        public LicenseController(ICoreServiceManager coreServiceManager, ILogger logger, 
            ISignalerManager signaler, ISessionProvider sessionProvider, IPublicRequestData publicRequestData)
        {
            this.coreServiceManager = coreServiceManager;
            this.logger = logger;
            this.signaler = signaler;
            this.sessionProvider = sessionProvider;
            this.publicRequestData = publicRequestData;
        }
    }
}
