/*
 * Exposes backup configuration over HTTP: reading and saving the protected disks, reading and
 * saving backup settings, and testing an encryption key or an offsite server connection. Each
 * action calls the agent service and converts between API briefs and agent settings with the
 * mappers. Any exception is logged and answered with a 500. Saving settings first fills blank
 * secrets from the stored settings and only then finishes validation. After a successful save it
 * pushes a refreshed session through the signaler on a background task.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Configuration;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using Lannoto.PhysicalBackup.Controllers;
using Lannoto.PhysicalBackup.Mappers;

namespace Lannoto.PhysicalBackup.Plugins.WebServer.Controllers
{
    [RoutePrefix("api/configuration")]
    public class ConfigurationController : BaseController
    {
        private readonly IAgentService agentService;
        private readonly ILogger logger;
        private readonly ISessionProvider sessionProvider;
        private readonly IPublicRequestData publicRequestData;
        private readonly ISignaler signaler;

        /// <summary>
        /// Dependencies are injected and kept for the controller's lifetime; publicRequestData and
        /// signaler are used only by the background session refresh.
        /// </summary>
        public ConfigurationController(IAgentService agentService, ILogger logger, ISessionProvider sessionProvider, IPublicRequestData publicRequestData, ISignaler signaler)
        {
            this.agentService = agentService;
            this.logger = logger;
            this.sessionProvider = sessionProvider;
            this.publicRequestData = publicRequestData;
            this.signaler = signaler;
        }

        [JsonWebToken]
        [Route("protected/disks")]
        [HttpGet]
        public IHttpActionResult GetProtectedDisks()
        {
            try
            {
                var protectedDisks = this.agentService.GetProtectedDisks().Data;
                return Ok(ProtectedDisksMapper.ToProtectedDisksBrief(protectedDisks));
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("protected/disks/save")]
        [HttpPost]
        public IHttpActionResult SaveProtectedDisks(ProtectedDisksBrief protectedDisks)
        {
            try
            {
                this.agentService.SaveProtectedDisks(ProtectedDisksMapper.ToProtectedDisks(protectedDisks));
                return Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("backup/settings")]
        [HttpGet]
        public IHttpActionResult GetBackupSettings()
        {
            try
            {
                var userSettings = this.agentService.GetBackupSettings().Data;
                // The offsite server password is cleared before mapping, so the mapper has no
                // stored password to copy into the response.
                userSettings.AosSettings.AosLocationDetails.Password = null;
                return Ok(BackupSettingsMapper.ToSafeBackupSettingsBrief(userSettings));
            }
            catch(Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("backup/settings/save")]
        [HttpPost]
        public IHttpActionResult SaveBackupSettings([FromBody]BackupSettingsUnsafeBrief backupSettings)
        {
            try
            {
                // Checks run in order and the first failure wins. No body gives NO_SETTINGS and a
                // missing or blank location path gives NO_LOCATION. The two feature checks that
                // follow give a 400 with no message.
                if (backupSettings == null) return BadRequest("NO_SETTINGS");

                if (backupSettings.Location == null || string.IsNullOrWhiteSpace(backupSettings.Location.Path)) return BadRequest("NO_LOCATION");

                if (backupSettings.AutoBackups && backupSettings.AutoBackupTimes == null) return BadRequest();
                // Retention days are checked only when the policy is on: RetentionPolicy true with
                // RetentionDays 0 is rejected, while RetentionPolicy false with 0 passes.
                if (backupSettings.RetentionPolicy && backupSettings.RetentionDays <= 0) return BadRequest();

                // Stored settings are read so that secrets the client left blank are kept rather
                // than wiped by the save.
                var previousSettings = this.agentService.GetBackupSettings().Data;

                // When encryption or offsite copies need a key, a blank key means keep the current
                // stored key.
                if (backupSettings.EncryptPrimaryBackups || backupSettings.OffsiteCopiesEnabled)
                {
                    if (string.IsNullOrWhiteSpace(backupSettings.EncryptionKey))
                    {
                        backupSettings.EncryptionKey = previousSettings.EncryptionKey;
                    }
                }

                if (backupSettings.Location.LocationType == LocationType.Network && string.IsNullOrWhiteSpace(backupSettings.Location.Password))
                {
                    // When no network credentials are stored, the password stays blank and the
                    // location is saved without one.
                    if (previousSettings.BackupLocationDetails.NetworkCredentials != null)
                        backupSettings.Location.Password = previousSettings.BackupLocationDetails.NetworkCredentials.Password;
                }

                // This is checked again after the merge. The save is refused with NO_MASTER_KEY
                // only when neither the request nor the stored settings supplied a key.
                if (backupSettings.EncryptPrimaryBackups || backupSettings.OffsiteCopiesEnabled)
                {
                    if (string.IsNullOrWhiteSpace(backupSettings.EncryptionKey))
                    {
                        return BadRequest("NO_MASTER_KEY");
                    }
                }

                var appSettings = BackupSettingsMapper.ToBackupSettings(backupSettings);

                var operationResult = this.agentService.SaveBackupSettings(appSettings);

                // TargetNotFound is reported as NO_LOCATION; any other outcome that is not a
                // success is reported as a server error.
                if (operationResult.Outcome == Contracts.Data.Results.Outcome.TargetNotFound) return BadRequest("NO_LOCATION");
                if (operationResult.Outcome != Contracts.Data.Results.Outcome.Successful) return InternalServerError();

                // The task is not awaited, so the 200 goes out before the session update is
                // pushed, and any failure there is only logged by GetUpdatedSession.
                var task = Task.Run(() => GetUpdatedSession());

                return Ok();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }
        /// <summary>
        /// Builds the current session with the inherited GetSession and pushes it through the
        /// signaler. It catches and logs every exception because it runs on a background task with
        /// no caller to observe one.
        /// </summary>
        private void GetUpdatedSession()
        {
            try
            {
                var session = this.GetSession(this.agentService, this.publicRequestData);
                this.signaler.OnSessionUpdate(session);
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
            }

        }
        [JsonWebToken]
        [Route("backup/settings/test-key")]
        [HttpPost]
        public IHttpActionResult TestEncryptionKey([FromBody] TestEncryptionKeyBrief testEncryptionKey)
        {
            try
            {
                // A null body throws here and is answered with a 500, not INVALID_KEY.
                if (string.IsNullOrWhiteSpace(testEncryptionKey.encryptionKey)) return BadRequest("INVALID_KEY");

                var validationResult = this.agentService.TestCurrentEncryptionKey(testEncryptionKey.encryptionKey).Data;

                // A key that does not match gets a 404, which sets a wrong key apart from a bad
                // request (400) or a server error (500).
                if (validationResult == true)
                    return Ok();

                return NotFound();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken]
        [Route("backup/settings/test-offsite-settings")]
        [HttpPost]
        public IHttpActionResult TestOffsiteServerSettings([FromBody]LocationBrief location)
        {
            try
            {
                // Host path and username are required; the password and both ports are passed
                // through as sent.
                if (location == null || string.IsNullOrWhiteSpace(location.Path) || string.IsNullOrWhiteSpace(location.Username))
                    return BadRequest("INVALID_OBJECT");

                var aosConnectionStatus = this.agentService.TestAosConnection(location.Path, location.Username, location.Password, location.ControlPort, location.TransmitPort).Data;

                // Whatever status the connection test reports is returned with a 200; only an
                // exception gives a 500.
                return Ok(aosConnectionStatus);
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
                return InternalServerError();
            }
        }
    }
}
