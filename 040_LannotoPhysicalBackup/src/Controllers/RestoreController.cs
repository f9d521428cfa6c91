/*
 * Serves the api/restore endpoints, which walk a client through a restore: checking a Hyper-V
 * host, listing restorable servers and their versions, checking one version, listing drives and
 * testing an encryption key, plus RAM-size and local-address checks. Most actions first settle on
 * a backup location. A request marked Configured uses the agent's saved backup settings instead of
 * its own fields, and for Server-type locations it uses the AOS location details. Each action then
 * calls IAgentService and maps the result into API brief types. Every action logs any exception in
 * full and turns it into a 500 response.
 */
using System;
using System.Linq;
using System.Web.Http;
using Lannoto.PhysicalBackup.Attributes;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Mappers;

namespace Lannoto.PhysicalBackup.Controllers
{
    [RoutePrefix("api/restore")]
    public class RestoreController : BaseController
    {
        /// <summary>
        /// Every action sends its restore work through this service and unwraps results from its
        /// Data and Outcome members.
        /// </summary>
        private readonly IAgentService agentService;
        private readonly ILogger logger;

        public RestoreController(IAgentService agentService, ILogger logger)
        {
            this.agentService = agentService;
            this.logger = logger;
        }

        [HttpPost]
        [Route("test/hyperv/connection")]
        [JsonWebToken]
        public IHttpActionResult TestHyperVConnection([FromBody] Contracts.Data.Api.Restore.HostDetailsBrief testHyperVConnection)
        {
            try
            {
                // The Credentials object is not null-checked before its members are read, so a
                // body without it throws and the catch returns 500 instead of 400.
                if (testHyperVConnection == null || testHyperVConnection.Credentials.Username == null || testHyperVConnection.Credentials.Password == null || testHyperVConnection.ServerAddress == null)
                {
                    return BadRequest();
                }

                // The Outcome of the test is not inspected, so whatever Data the agent returns is
                // sent back with 200.
                var connectionTestResult = agentService.TestHyperVConnection(testHyperVConnection.ServerAddress, CredentialsMapper.ToLoginCredentials(testHyperVConnection.Credentials));

                return Ok(connectionTestResult.Data);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("restorable/servers")]
        [HttpPost]
        [JsonWebToken]
        public IHttpActionResult GetRestorableServers(Contracts.Data.Api.BackupLocation.LocationBrief location)
        {
            try
            {
                if (location == null)
                {
                    return BadRequest("Invalid_Location");
                }

                // A location passes if it is either complete in itself or marked Configured,
                // because a configured location's details come from saved settings rather than
                // from the request.
                if (!location.IsValid() && !location.Configured)
                {
                    return BadRequest("Invalid_Location");
                }

                // These request-derived details stand only for unconfigured locations; the branch
                // below replaces them.
                var locationDetails = LocationMapper.ToLocationDetails(location);

                if (location.Configured)
                {
                    var settings = agentService.GetBackupSettings().Data;

                    // With Configured=true and LocationType=Server, this value is overwritten
                    // again on the next lines by the mapped AOS details; any other type keeps the
                    // saved BackupLocationDetails.
                    locationDetails = settings.BackupLocationDetails;
                    if (location.LocationType == Contracts.Data.Api.LocationType.Server)
                    {
                        locationDetails = RestoreMapper.ToLocationDetails(settings.AosSettings.AosLocationDetails);
                    }
                }

                var restorableServers = agentService.GetRestorableServers(locationDetails).Data;

                var restorableServersBrief = new System.Collections.Generic.List<Contracts.Data.Api.Restore.RestorableServerDetailsBrief>();
                // A null result or a null server list gives 500, while an empty list still gives
                // 200 with no servers.
                if (restorableServers != null && restorableServers.RestorableServerDetails != null)
                {
                    foreach (var restorableServerDetailse in restorableServers.RestorableServerDetails)
                    {
                        restorableServersBrief.Add(RestoreMapper.ToRestorableServerDetails(restorableServerDetailse));
                    }

                    // JobAlreadyInProgress is copied through unchanged beside the mapped servers.
                    var restorableServerDetailseBrief = new Contracts.Data.Api.Restore.RestorableServers { JobAlreadyInProgress = restorableServers.JobAlreadyInProgress, RestorableServerDetails = restorableServersBrief };

                    return Ok(restorableServerDetailseBrief);
                }
                else
                {
                    return InternalServerError();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("restorable/version/available")]
        [HttpPost]
        [JsonWebToken]
        public IHttpActionResult IsRestoreVersionAvailable(Contracts.Data.Api.Restore.RestoreVersionAvailabilityBrief restoreVersion)
        {
            try
            {
                // A null request body makes this access throw, which the catch turns into 500.
                var location = restoreVersion.Location;

                if (location == null)
                {
                    return BadRequest("Invalid_Location");
                }

                if (!location.IsValid() && !location.Configured)
                {
                    return BadRequest("Invalid_Location");
                }

                // Only Server locations get past this point, so the Server test inside the
                // Configured branch below always holds.
                if (location.LocationType != Contracts.Data.Api.LocationType.Server)
                {
                    return BadRequest("AOS only supported");
                }

                var locationDetails = LocationMapper.ToLocationDetails(location);

                // Unlike the other actions, a configured location here goes straight to the AOS
                // details and never uses BackupLocationDetails.
                if (location.Configured)
                {
                    var settings = agentService.GetBackupSettings().Data;

                    if (location.LocationType == Contracts.Data.Api.LocationType.Server)
                    {
                        locationDetails = RestoreMapper.ToLocationDetails(settings.AosSettings.AosLocationDetails);
                    }
                }

                // The boolean Data is unwrapped without checking Outcome.
                var restoreVersionAvailable = agentService.IsRestoreVersionAvailableAos(locationDetails, restoreVersion.EntityDetails, restoreVersion.SelectedVersion).Data;

                var restoreVersionBrief = new Contracts.Data.Api.Restore.RestoreVersionAvailability { RestoreVersionAvailable = restoreVersionAvailable };

                return Ok(restoreVersionBrief);
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [Route("restorable/versions")]
        [HttpPost]
        [JsonWebToken]
        public IHttpActionResult GetRestorableVersions(Contracts.Data.Api.Restore.RestorableBaseBrief restoreDetails)
        {
            try
            {
                // If the request names no location, one is built from the saved settings and then
                // checked like a supplied one.
                if (restoreDetails.BackupLocation == null)
                {
                    var settings = agentService.GetBackupSettings().Data;

                    restoreDetails.BackupLocation = BackupSettingsMapper.ToLocationBrief(settings);
                }

                if (restoreDetails.BackupLocation == null || (!restoreDetails.BackupLocation.IsValid() && !restoreDetails.BackupLocation.Configured))
                {
                    return BadRequest("Invalid_Location");
                }

                var locationDetails = LocationMapper.ToLocationDetails(restoreDetails.BackupLocation);

                if (restoreDetails.BackupLocation.Configured)
                {
                    // Settings are read again here even when they were already fetched above for a
                    // missing location.
                    var settings = agentService.GetBackupSettings().Data;
                    locationDetails = settings.BackupLocationDetails;

                    if (restoreDetails.BackupLocation.LocationType == Contracts.Data.Api.LocationType.Server)
                    {
                        locationDetails = RestoreMapper.ToLocationDetails(settings.AosSettings.AosLocationDetails);
                    }
                }

                var restorebleServerDetails = RestoreMapper.ToRestorableServerDetails(restoreDetails.RestorableServerDetails);

                var restorableVersions = agentService.GetRestorableVersions(locationDetails, restorebleServerDetails);

                // Any outcome other than Successful is logged with its error JSON and reported as
                // 400 error_get_restorable_version.
                if (restorableVersions.Outcome != Contracts.Data.Results.Outcome.Successful)
                {
                    logger.Error(restorableVersions.ErrorInfoJson.ToString());
                    return BadRequest("error_get_restorable_version");
                }

                var restorableVersionsList = new System.Collections.Generic.List<Contracts.Data.Api.Restore.RestoreVersionBrief>();
                // Data is keyed by entity details, with each value holding that realm's versions,
                // and the loop flattens it into one list entry per version.
                foreach (var realm in restorableVersions.Data)
                {
                    // Single needs exactly one realm in the request whose EntityDetails equals the
                    // key; none or several throw, and the catch returns 500.
                    var realmBrief = restoreDetails.RestorableServerDetails.Realms.Single(w => w.EntityDetails.Equals(realm.Key));
                    var isEncrypted = realmBrief.IsEncrypted;
                    // A realm that is encrypted is reported both as encrypted and as needing a
                    // key.
                    var requireEncryptionKey = realmBrief.IsEncrypted;
                    foreach (var version in realm.Value)
                    {
                        restorableVersionsList.Add(new Contracts.Data.Api.Restore.RestoreVersionBrief { Version = version, IsEncrypted = isEncrypted, EntityDetails = realm.Key, RequireEncryptionKey = requireEncryptionKey });
                    }
                }

                // Versions from all realms are merged and returned in descending Version order, so
                // three versions 1, 3 and 2 come back as 3, 2, 1.
                return Ok(restorableVersionsList.OrderByDescending(o => o.Version));
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpPost]
        [Route("restorable/drives")]
        [JsonWebToken]
        public IHttpActionResult GetRestorableDrives(Contracts.Data.Api.Restore.RestorableBaseBrief restoreDetails)
        {
            try
            {
                if (restoreDetails.BackupLocation == null)
                {
                    var settings = agentService.GetBackupSettings().Data;

                    restoreDetails.BackupLocation = BackupSettingsMapper.ToLocationBrief(settings);
                }

                if (restoreDetails.BackupLocation == null || (!restoreDetails.BackupLocation.IsValid() && !restoreDetails.BackupLocation.Configured))
                {
                    return BadRequest("Invalid_Location");
                }

                var locationDetails = LocationMapper.ToLocationDetails(restoreDetails.BackupLocation);

                if (restoreDetails.BackupLocation.Configured)
                {
                    // Here a configured location takes the saved BackupLocationDetails for every
                    // type except Network, which keeps the request-derived details; no AOS
                    // substitution is made.
                    if (restoreDetails.BackupLocation.LocationType != Contracts.Data.Api.LocationType.Network)
                    {
                        locationDetails = agentService.GetBackupSettings().Data.BackupLocationDetails;
                    }
                }

                // EntityDetails must parse as a GUID; a malformed value or a missing
                // RestoreVersion throws, and the catch returns 500.
                var realmGuid = Guid.Parse(restoreDetails.RestoreVersion.EntityDetails);
                var restorableDrives = agentService.GetDrivesAvailableForRestore(locationDetails, realmGuid, restoreDetails.RestoreVersion.Version, restoreDetails.RestoreVersion.IsEncrypted, restoreDetails.RestoreVersion.EncryptionKey);

                // Failed gives 500, and Successful with no drives gives 404; any other outcome
                // falls through to the mapping below.
                if (restorableDrives.Outcome == Contracts.Data.Results.Outcome.Failed)
                {
                    logger.Error(restorableDrives.ErrorInfoJson.ToString());
                    return InternalServerError();
                }

                if (restorableDrives.Outcome == Contracts.Data.Results.Outcome.Successful)
                {
                    if (restorableDrives.Data == null || restorableDrives.Data.Count == 0)
                    {
                        return NotFound();
                    }
                }

                return Ok(RestoreMapper.ToDictionaryDiskResultBrief(restorableDrives.Data));
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpPost]
        [Route("test/encryption/key")]
        [JsonWebToken]
        public IHttpActionResult TestEncryptionKey(Contracts.Data.Api.Restore.RestorableBaseBrief restoreDetails)
        {
            try
            {
                if (restoreDetails.BackupLocation == null)
                {
                    var settings = agentService.GetBackupSettings().Data;

                    restoreDetails.BackupLocation = BackupSettingsMapper.ToLocationBrief(settings);
                }

                if (restoreDetails.BackupLocation == null || (!restoreDetails.BackupLocation.IsValid() && !restoreDetails.BackupLocation.Configured))
                {
                    return BadRequest("Invalid_Location");
                }

                var locationDetails = LocationMapper.ToLocationDetails(restoreDetails.BackupLocation);

                if (restoreDetails.BackupLocation.Configured)
                {
                    var settings = agentService.GetBackupSettings().Data;

                    locationDetails = settings.BackupLocationDetails;

                    if (restoreDetails.BackupLocation.LocationType == Contracts.Data.Api.LocationType.Server)
                    {
                        locationDetails = RestoreMapper.ToLocationDetails(settings.AosSettings.AosLocationDetails);
                    }
                }

                // EntityDetails is passed as the raw string here, whereas the drives action parses
                // it into a Guid first.
                var testEncryptionResult = agentService.TestEncryptionKey(locationDetails, restoreDetails.RestoreVersion.EntityDetails, restoreDetails.RestoreVersion.EncryptionKey);

                // Only a successful call whose Data is true counts as a matching key; a rejected
                // key and a failed call both give 404.
                if (testEncryptionResult.Outcome == Contracts.Data.Results.Outcome.Successful && testEncryptionResult.Data)
                {
                    return Ok();
                }

                return NotFound();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("machine/ram-size")]
        [JsonWebToken]
        public IHttpActionResult GetMachineRamSize()
        {
            try
            {
                var ramMachineSizeResult = agentService.GetCurrentMachineRamSize();

                // A size of zero is treated like a failure and gives 404.
                if (ramMachineSizeResult.Outcome == Contracts.Data.Results.Outcome.Successful && ramMachineSizeResult.Data != 0)
                {
                    return Ok(ramMachineSizeResult.Data);
                }

                return NotFound();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }

        [HttpGet]
        [Route("check/is-local-address")]
        [JsonWebToken]
        public IHttpActionResult IsLocalAddress([FromUri] String address)
        {
            try
            {
                var isLocalAddressResult = agentService.IsLocalAddress(address);

                // A successful check returns its boolean with 200 even when it is false; only a
                // non-successful outcome gives 404.
                if (isLocalAddressResult.Outcome == Contracts.Data.Results.Outcome.Successful)
                {
                    return Ok(isLocalAddressResult.Data);
                }

                return NotFound();
            }
            catch (Exception ex)
            {
                logger.Error(ex.ToString());
                return InternalServerError();
            }
        }
    }
}
