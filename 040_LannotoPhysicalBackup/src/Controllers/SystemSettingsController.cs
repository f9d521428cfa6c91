/*
 * Serves the api/system/settings endpoints, reading and saving system settings through
 * IAgentService and SystemSettingsMapper. It also resets settings through the scratch route and
 * returns a stored default object. The default object arrives as JSON text carrying type names. It
 * is rebuilt as an object and passed back only when it is BackupSettings. Every action turns an
 * exception into a logged 500 response.
 */
using System;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using System.Web.Http;
using Lannoto.PhysicalBackup.Plugins.WebServer.Mappers;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Results;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Controllers
{
    [RoutePrefix("api/system/settings")]
    public class SystemSettingsController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly ILogger logger;

        public SystemSettingsController(IAgentService agentService, ILogger logger)
        {
            this.agentService = agentService;
            this.logger = logger;
        }

        [HttpGet]
        [Route("get")]
        [JsonWebToken]
        public IHttpActionResult GetSystemSettings()
        {
            try
            {
                // Data is unwrapped without checking Outcome.
                var systemSettings = agentService.GetSystemSettings().Data;

                return Ok(SystemSettingsMapper.ToSystemSettingsBrief(systemSettings));
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpPost]
        [Route("set")]
        [JsonWebToken]
        public IHttpActionResult SetSystemSettings(Contracts.Data.Api.SystemSettingsBrief systemSettings)
        {
			try
			{
                // The brief is mapped into the domain type before saving, and a null body reaches
                // the mapper unchanged.
                agentService.SaveSystemSettings(SystemSettingsMapper.ToSystemSettings(systemSettings));

                return Ok();
			}
			catch (Exception ex)
			{
				logger.Error(ex.ToString());
				return InternalServerError();
			}
		}

        [HttpPost]
        [Route("scratch")]
        [JsonWebToken]
        public IHttpActionResult StartFromScratch(Contracts.Data.Api.StartFromScratchBrief startFromScratchBrief)
        {
            try
            {
                // Only the IsPrimary flag is passed on, and a null body throws here and gives 500.
                agentService.StartFromScratchSaveSystemSettings(startFromScratchBrief.IsPrimary);

                return Ok();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("get-default-object")]
        [JsonWebToken]
        public IHttpActionResult GetDefaultObject(DefaultObjectTypes defaultObjectType)
        {
            try
            {
                // On success, Data holds the default object serialized as a JSON string.
                var result = agentService.GetDefaultObject(defaultObjectType);
                if (result.Outcome != Outcome.Successful)
                {
                    return BadRequest("NO_DEFAULT_OBJECT");
                }

                // TypeNameHandling.All makes the deserializer build the concrete type named in the
                // JSON's type metadata, which the BackupSettings cast below depends on.
                var jsonSerializerSettings = new JsonSerializerSettings
                {
                    TypeNameHandling = TypeNameHandling.All
                };

                var retvalObject = JsonConvert.DeserializeObject(result.Data, jsonSerializerSettings);

                // BackupSettings is the only supported type; any other gives 400
                // DEFAULT_OBJECT_NOT_SUPPORTED after the JSON has been deserialized.
                if (defaultObjectType == DefaultObjectTypes.BackupSettings)
                {
                    // If the JSON holds some other type, the as cast yields null and that null is
                    // passed to the mapper.
                    return Ok(Mappers.BackupSettingsMapper.ToSafeBackupSettingsBrief(retvalObject as Contracts.Data.BackupSettings));
                }

                return BadRequest("DEFAULT_OBJECT_NOT_SUPPORTED");
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }
    }
}
