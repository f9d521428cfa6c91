/*
 * Exposes HTTP endpoints for browsing and creating folders, checking network and Azure backup
 * locations, and importing customer configuration from a config backup. Each action reads a
 * request body, passes its fields to the injected core service manager, and turns the returned
 * outcome and data into an HTTP response, sometimes reshaped through LocationMapper. Every action
 * carries the JsonWebToken attribute, and every action catches any exception, logs its full text
 * and answers with a bare 500. The migrate action needs a fixed order: it clears the databases
 * first and then imports customers one at a time.
 */
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Data.LocationManagement;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Manager.Attributes;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Mappers;
using WelleRix.Contracts.Dto.Enums.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Web.Http;

namespace Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers
{
    /// <summary>
    /// The prefix joins each action's Route, so GetDriveList answers at
    /// api/backup/location/getdrivelist.
    /// </summary>
    [RoutePrefix("api/backup/location")]
    public class BackupLocationController : BaseController
    {
        /// <summary>
        /// This manager is the only backend every action calls, and it is supplied through the
        /// constructor rather than created here.
        /// </summary>
        private readonly ICoreServiceManager coreServiceManager;
        private readonly ILogger logger;

        public BackupLocationController(ICoreServiceManager coreServiceManager, ILogger logger)
        {
            this.coreServiceManager = coreServiceManager;
            this.logger = logger;
        }

        [JsonWebToken()]
        [Route("getdrivelist")]
        [HttpGet]
        public IHttpActionResult GetDriveList()
        {
            try
            {
                // The result's Data goes straight to the mapper to build the drive list response.
                var result = this.coreServiceManager.GetDriveList(null);
                return Ok(LocationMapper.ToDriveListInfoBrief(result.Data));
            }
            catch (Exception e)
            {
                // The log gets the full exception text, including the stack trace, while the
                // client sees only a 500 with no body; every action's catch works this way.
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        /// <summary>
        ///     List the respected directory and drives for browse path
        /// </summary>
        /// <returns>List of <see cref="DirectoryDetailsBrief"/></returns>
        [JsonWebToken()]
        [Route("listdirectory")]
        [HttpPost]
        public IHttpActionResult ListDirectory([FromBody] ListDirectoryBrief directoryBrief)
        {
            try
            {
                // A missing body or a blank path gets a plain 400 with no reason code, unlike the
                // later actions, which send "INVALID_OBJECT".
                if (directoryBrief == null || string.IsNullOrWhiteSpace(directoryBrief.Path))
                {
                    return BadRequest();
                }

                // Any '^' in the incoming path sets this flag. The mapper then gets the original
                // unconverted path as the second argument; without a '^' it gets "#".
                bool isServer = directoryBrief.Path.Contains("^");

                // '^' stands in for backslash, and all trailing backslashes are then trimmed. For
                // example, "C:^Data^" becomes "C:\Data\" and then "C:\Data", while "C:^" becomes
                // "C:".
                var result = this.coreServiceManager.ListDirectory(null, directoryBrief.Path.Replace('^', '\\').TrimEnd('\\'), directoryBrief.IgnoreHiddenOrSystem);
                return Ok(LocationMapper.ToDirectoryDetailsBrief(result.Data, isServer ? directoryBrief.Path : "#"));
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken()]
        [Route("createdirectory")]
        [HttpPost]
        public IHttpActionResult CreateDirectory([FromBody] CreateDirectoryBrief directoryBrief)
        {
            try
            {
                // The parent path and the new folder name are both required; either one blank
                // gives a bare 400.
                if (directoryBrief == null
                    || string.IsNullOrWhiteSpace(directoryBrief.Path)
                    || string.IsNullOrWhiteSpace(directoryBrief.FolderName))
                {
                    return BadRequest();
                }

                // The parent path goes through the same '^' to backslash conversion and trailing
                // trim as in ListDirectory.
                var createFolderResult = this.coreServiceManager.CreateDirectory(
                    directoryBrief.Path.Replace('^', '\\').TrimEnd('\\'),
                    directoryBrief.FolderName);

                // Any outcome other than SUCCESS gives an empty 500, so the caller cannot tell why
                // the folder was not created.
                if (createFolderResult.Outcome != Outcome.SUCCESS)
                {
                    return InternalServerError();
                }

                return Ok(createFolderResult.Data);
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken()]
        [Route("verifynetwork")]
        [HttpPost]
        public IHttpActionResult VerifyNetworkBackupLocation([FromBody] LocationBrief locationBrief)
        {
            try
            {
                // Domain is not checked here and may reach the manager null or empty; path,
                // username and password must each be non-blank.
                if (locationBrief == null
                    || string.IsNullOrWhiteSpace(locationBrief.Path)
                    || string.IsNullOrWhiteSpace(locationBrief.Username)
                    || string.IsNullOrWhiteSpace(locationBrief.Password))
                {
                    return BadRequest("INVALID_OBJECT");
                }

                // The field check runs before the type check. A request that lacks a password and
                // is not a network type therefore gets "INVALID_OBJECT", not
                // "UNSUPPORTED_LOCATION_TYPE".
                if (locationBrief.LocationType != LocationType.NETWORK)
                {
                    return BadRequest("UNSUPPORTED_LOCATION_TYPE");
                }

                var result = this.coreServiceManager.VerifyNetworkBackupLocation(locationBrief.Path,
                                                                                 locationBrief.Domain,
                                                                                 locationBrief.Username,
                                                                                 locationBrief.Password);

                // The outcome is not inspected; whatever Data the manager returned is sent with a
                // 200.
                return Ok(result.Data);
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken()]
        [Route("migrate")]
        [HttpPost]
        public IHttpActionResult Migrate([FromBody] MigrateConfigBrief migrateConfigBrief)
        {
            try
            {
                // If Customers is null, Any throws, and the catch turns that into a 500 rather
                // than a 400. An empty list gets "INVALID_OBJECT".
                if (migrateConfigBrief == null || !migrateConfigBrief.Customers.Any() || string.IsNullOrWhiteSpace(migrateConfigBrief.ConfigConnectionString))
                {
                    return BadRequest("INVALID_OBJECT");
                }

                // The databases are cleared before any import, and a failed clear stops the
                // request before anything is imported. A later import failure returns at that
                // customer: earlier customers stay imported, later ones are never tried, and
                // nothing here restores the cleared data.
                if (this.coreServiceManager.ClearDatabases().Outcome != Outcome.SUCCESS)
                {
                    return InternalServerError();
                }

                foreach (MigrateCustomerBrief item in migrateConfigBrief.Customers)
                {
                    // Locations are keyed by Id. Two locations sharing an Id make ToDictionary
                    // throw, which ends in a 500 after the databases are already cleared.
                    Dictionary<string, string> disAzureLocations = item.BackupLocations.ToDictionary(b => b.Id, b => b.ConnectionString);

                    // The one config connection string from the request is passed for every
                    // customer, together with that customer's own encryption key and location map.
                    var importResult = this.coreServiceManager.ImportConfigDatabases(item.CustomerId,
                                                                         item.EncryptionKey,
                                                                         migrateConfigBrief.ConfigConnectionString,
                                                                         disAzureLocations);
                    if (importResult.Outcome != Outcome.SUCCESS)
                    {
                        return InternalServerError();
                    }
                }
                return Ok();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }       
        }

        [JsonWebToken()]
        [Route("test-azure-connection-string")]
        [HttpPost]
        public IHttpActionResult TestAzureConnectionString([FromBody] TestAzureConnectionStringBrief testAzureConnectionStringBrief)
        {
            try
            {
                // Only the connection string is required. The connectivity type, customer id and
                // backup location id pass through unchecked.
                if (testAzureConnectionStringBrief == null || string.IsNullOrWhiteSpace(testAzureConnectionStringBrief.ConnectionString))
                {
                    return BadRequest("INVALID_OBJECT");
                }

                var result = this.coreServiceManager.TestAzureConnection(
                    testAzureConnectionStringBrief.ConnectivityType, 
                    testAzureConnectionStringBrief.CustomerId,
                    testAzureConnectionStringBrief.BackupLocationId, 
                    testAzureConnectionStringBrief.ConnectionString);

                // Data is returned only on SUCCESS; any other outcome gives an empty 500.
                if (result.Outcome == Outcome.SUCCESS)
                {
                    return Ok(result.Data);
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken()]
        [Route("get-customers-from-config")]
        [HttpPost]
        public IHttpActionResult GetCustomersFromConfigBackup([FromBody] GetCustomersFromConfigBrief getCustomersFromConfigBrief)
        {
            try
            {
                // Both the connection string and MspId must be non-blank.
                if (getCustomersFromConfigBrief == null || string.IsNullOrWhiteSpace(getCustomersFromConfigBrief.ConnectionString) || string.IsNullOrWhiteSpace(getCustomersFromConfigBrief.MspId))
                {
                    return BadRequest("INVALID_OBJECT");
                }

                var result = this.coreServiceManager.GetCustomerListFromConfigBackup(getCustomersFromConfigBrief.MspId,
                                                                                     getCustomersFromConfigBrief.ConnectionString);
                if (result.Outcome == Outcome.SUCCESS)
                {
                    return Ok(LocationMapper.ToCustomerInfoBriefs(result.Data));
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken()]
        [Route("validate-customer-encryption-keys")]
        [HttpPost]
        public IHttpActionResult ValidateCustomerEncryptionKeys([FromBody] ValidateCustomerEncryptionKeysBrief validateCustomerEncryptionKeysBrief)
        {
            try
            {
                // A null CustomerPasswords makes Any throw, which ends in a 500; an empty
                // collection gets "INVALID_OBJECT".
                if (validateCustomerEncryptionKeysBrief == null || string.IsNullOrWhiteSpace(validateCustomerEncryptionKeysBrief.ConnectionString) || !validateCustomerEncryptionKeysBrief.CustomerPasswords.Any())
                {
                    return BadRequest("INVALID_OBJECT");
                }

                // All customer passwords go to the manager in a single call together with the one
                // connection string.
                var result = this.coreServiceManager.ValidateCustomerEncryptionKeys(validateCustomerEncryptionKeysBrief.ConnectionString, validateCustomerEncryptionKeysBrief.CustomerPasswords);
                if (result.Outcome == Outcome.SUCCESS)
                {
                    return Ok(result.Data);
                }

                return InternalServerError();
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken()]
        [Route("get-backup-locations-from-config")]
        [HttpPost]
        public IHttpActionResult GetBackupLocationsFromConfigBackup([FromBody] List<GetBackupLocationsFromConfigBrief> getBackupLocationsFromConfigBrief)
        {
            try
            {
                // A missing or empty list is rejected, so each request asks about at least one
                // customer.
                if (getBackupLocationsFromConfigBrief == null || !getBackupLocationsFromConfigBrief.Any())
                {
                    return BadRequest("INVALID_OBJECT");
                }

                // The response holds one mapped entry per request item, in request order, each
                // tagged with the CustomerId it was asked for.
                List<CustomerBackupLocationsBrief> locations = new List<CustomerBackupLocationsBrief>();
                foreach (GetBackupLocationsFromConfigBrief config in getBackupLocationsFromConfigBrief)
                {
                    var result = this.coreServiceManager.GetBackupLocationsFromConfigBackup(config.CustomerId, config.ConnectionString);
                    // A SUCCESS with null Data also counts as a failure. The first failure ends
                    // the request with a 500, and entries already gathered are dropped.
                    if (result.Outcome == Outcome.SUCCESS && result.Data != null)
                    {
                        locations.Add(LocationMapper.ToCustomerBackupLocationsBrief(result.Data, config.CustomerId));
                    }
                    else
                    {
                        return InternalServerError();
                    }
                }

                return Ok(locations);
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }

        [JsonWebToken()]
        [Route("test-customers-azure-connection-strings")]
        [HttpPost]
        public IHttpActionResult TestCustomersAzureConnectionStrings([FromBody] List<TestCustomersAzureConnectionStringsBrief> connectionStrings)
        {
            try
            {
                if (connectionStrings == null || !connectionStrings.Any())
                {
                    return BadRequest("INVALID_OBJECT");
                }

                // One task is created per item, so all connection tests run at the same time
                // instead of one after another.
                List<System.Threading.Tasks.Task<TestAzureConnectionResult>> tasks = new List<System.Threading.Tasks.Task<TestAzureConnectionResult>>();

                foreach (var backupLocation in connectionStrings)
                {
                    // Since C# 5 each foreach iteration gets its own backupLocation variable, so
                    // each lambda tests its own item and not the last one.
                    var task = new System.Threading.Tasks.Task<TestAzureConnectionResult>(() =>
                    {
                        var result = this.coreServiceManager.TestAzureConnection(
                                                            backupLocation.ConnectivityType,
                                                            backupLocation.CustomerId,
                                                            backupLocation.BackupLocationId,
                                                            backupLocation.ConnectionString);

                        if (result.Outcome != Outcome.SUCCESS)
                        {
                            // A failed outcome becomes an exception so that it shows up through
                            // WaitAll below.
                            throw new Exception("TEST_CONNECTION_FAILED");
                        }

                        return result.Data;
                    });


                    tasks.Add(task);
                    // A task built with new Task does not run until started; Start queues it on
                    // the default scheduler right after it is added.
                    task.Start();
                }

                // This blocks the request thread until every task has finished. If any task threw,
                // WaitAll throws an AggregateException, the catch below answers 500, and the
                // results of the other tests are lost.
                System.Threading.Tasks.Task.WaitAll(tasks.ToArray());

                List<TestAzureConnectionResult> results = new List<TestAzureConnectionResult>();
                // The tasks are all complete at this point, so Result does not block. Results come
                // back in the same order as the request list.
                foreach (var task in tasks)
                {
                    results.Add(task.Result);
                }
                
                return Ok(results);
            }
            catch (Exception e)
            {
                this.logger.Error(e.ToString());
                return InternalServerError();
            }
        }
    }
}
