/*
 * Exposes two GET endpoints under api/LiveChat that read support data from the injected
 * ISupportProvider, serialize it to JSON with Newtonsoft and pass the string to the base
 * controller's MapSuccess. Exceptions raised by the provider, the mapper or the serializer are
 * caught in each action, traced through Tracer.Info and turned into a MapFail result with a fixed,
 * action-specific error code. The only state is the provider reference set in the constructor.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
    using System;
    using System.Web.Http;

    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Interfaces.Support;
    using Lannoto.Services.Agent.Worker.Attributes;
    using Lannoto.Services.Agent.Worker.Helpers;
    using Lannoto.Services.Agent.Worker.Mappers;

    using Newtonsoft.Json;

    /// <summary>
    /// Class LiveChatController.
    /// Implements <see cref="Lannoto.Services.Agent.Worker.Controllers.BaseController" />
    /// </summary>
    /// <seealso cref="Lannoto.Services.Agent.Worker.Controllers.BaseController" />
    [RoutePrefix("api/LiveChat")]
    public class LiveChatController : BaseController
    {
        #region Fields

        /// <summary>
        /// The support provider
        /// </summary>
        private readonly ISupportProvider supportProvider;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="LiveChatController" /> class.
        /// </summary>
        /// <param name="supportProvider">The support provider.</param>
        public LiveChatController(ISupportProvider supportProvider)
        {
            // The provider is stored as given and is not checked for null here, so a missing
            // dependency would surface as an exception inside an action's try block.
            this.supportProvider = supportProvider;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Retrieves the live chat status.
        /// </summary>
        /// <returns>IHttpActionResult.</returns>
        [HttpGet]
        [Route("RetrieveLiveChatStatus")]
        public IHttpActionResult RetrieveLiveChatStatus(int licenseValue)
        {
            try
            {
                // The query-string integer is cast directly to LicenseKeyEdition; a C# enum cast
                // never fails, so a number with no matching member is passed on to the provider as
                // it is.
                var licenseKeyEdition = (Vmb.SharedContracts.Data.Licensing.LicenseKeyEdition)licenseValue;
                // The provider's result goes through LiveChatMapper before serialization, so the
                // JSON shape is the mapper's output, not the provider's type.
                var returnData = LiveChatMapper.Map(this.supportProvider.RetrieveLiveChatInformation(licenseKeyEdition));

                return this.MapSuccess(JsonConvert.SerializeObject(returnData));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(this.RetrieveLiveChatStatus));
                // Code 400 marks a failure of this action, while RetrieveSupportStatistics uses
                // 473.
                return this.MapFail("ALTERR_USERINTERFACESERVICE_400", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Retrieves the support statistics.
        /// </summary>
        /// <returns>IHttpActionResult.</returns>
        [HttpGet]
        [Route("RetrieveSupportStatistics")]
        public IHttpActionResult RetrieveSupportStatistics()
        {
            try
            {
                // Unlike the live chat status, the statistics are serialized exactly as the
                // provider returns them, with no mapper in between.
                var returnData = this.supportProvider.RetrieveSupportStatistics();
                return this.MapSuccess(JsonConvert.SerializeObject(returnData));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, nameof(this.RetrieveSupportStatistics));
                return this.MapFail("ALTERR_USERINTERFACESERVICE_473", ServiceReturnResult.Error, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error);
            }
        }

        #endregion Methods
    }
}
