/*
 * Serves the V8 profile-migration endpoints under api/ProfileMigration: the eligible V8 VMs,
 * backup locations, and the migration itself. MigrateVms starts the migration through
 * MigrationHelper. A task then logs in to the local UI service with the session's credentials and
 * asks it to delete each migrated VM. If the login or a delete fails, or any exception occurs, the
 * helper restarts the service. The VM list shares its conflict detection with the product Prereq
 * endpoint through the session provider.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Dto.ProfileMigration;
using Lannoto.Contracts.Interfaces.ProfileMigration;
using Lannoto.Services.Agent.Interface;
using Lannoto.Resources.Strings;
using Lannoto.Services.Agent.Worker.Attributes;
using Lannoto.Providers.ProfileMigration.Helpers;
using Lannoto.Contracts.Data.ProfileMigration;
using Newtonsoft.Json;
using Lannoto.Contracts.Helpers;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Dto;

namespace Lannoto.Services.Agent.Worker.Controllers
{
    [RoutePrefix("api/ProfileMigration")]
    public class ProfileMigrationController : BaseController
    {
        //Private fields
        private readonly IAgentService agentService;
        private readonly IConfig config;
        private readonly IProfileMigrationProvider profileMigrationProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly ISessionProvider sessionProvider;


        public ProfileMigrationController(IAgentService agentService, IConfig config, IProfileMigrationProvider profileMigrationProvider, IProfileFolderProvider profileFolderProvider, ISessionProvider sessionProvider)
        {
            this.agentService = agentService;
            this.config = config;
            this.profileMigrationProvider = profileMigrationProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.sessionProvider = sessionProvider;
        }


        /// <summary>
        /// Gets a list of virtual machine names and their cluster IDs
        /// </summary>
        /// <returns>List of VM names and IDs</returns>
        [ResponseType(typeof(List<VirtualMachineMigratable>))]
        [JsonWebToken(true)]
        [HttpGet]
        [Route("ConfiguredV8VirtualMachines")]
        public IHttpActionResult GetConfiguredV8VirtualMachines()
        {
            try
            {
                // The conflicted VMs are stored in the session first, then used to filter the
                // configured list before it is returned.
                sessionProvider.V8ConfiguredVirtualMachines = profileMigrationProvider.GetConflictedVirtualMachines();
                var VMs = profileMigrationProvider.GetConfiguredV8VirtualMachines();
                VMs = profileMigrationProvider.FilterOutConflictedVMs(sessionProvider.V8ConfiguredVirtualMachines, VMs);
                return Ok(VMs);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                // Errors are logged and answered with a plain 500 that has no body.
                return InternalServerError();
            }
        }

        [ResponseType(typeof(List<BackupLocationStatistics>))]
        [JsonWebToken(true)]
        [HttpGet]
        [Route("BackUpLocations")]
        public IHttpActionResult BackUpLocations()
        {
            try
            {
                return Ok(profileMigrationProvider.GetBackupLocations());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return InternalServerError();
            }
        }

        [JsonWebToken(true)]
        [HttpPost]
        [Route("MigrateVms")]
        public IHttpActionResult MigrateVms([FromBody] List<VirtualMachineMigratable> vms)
        {
            MigrationHelper migrationHelper;

            try
            {
                // A null or empty body yields a 400 with no message.
                if (vms == null || vms.Count == 0)
                {
                    // No VM's to migrate
                    return BadRequest();
                }

                // The check works only when the injected service is the concrete AgentService. For
                // any other implementation, ?. gives null, the comparison is false and migration
                // proceeds.
                if ((agentService as Lannoto.Services.Agent.Worker.ServiceImplementation.AgentService)?.DiscoveryInProgress == true)
                {
                    return BadRequest(UiExceptions.ALTERR_USERINTERFACESERVICE_547);
                }

                // The profile migration starts synchronously, before any VM is removed from the
                // service.
                migrationHelper = new MigrationHelper(profileFolderProvider,ProfileMigratorStarter.VmbV8Migration);
                migrationHelper.StartProfileMigration(null, null, vms);
                var t = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // The credentials come from the session token matching the request's JWT.
                        // The password is turned into a plain string so it can be sent in the
                        // connection JSON.
                        var token = sessionProvider.GetSessionToken(GetJWT());
                        var response = JsonConvert.DeserializeObject<ResponseRoot>(
                            ApiCalls("https://127.0.0.1:35112/UserInterfaceService/service/attemptconnect",
                                "{ \"connection\":" + JsonConvert.SerializeObject(new ConnectionBrief
                                {
                                    Username = token.Username,
                                    Password = SecureStringHelper.ToUnsecureString(token.Password)
                                }) + "}"));
                        //lets admit we're authenticated now, lets unconfigure the v8 vm
                        if(!response.d.Success) throw new Exception("Failed Authentication");
                        
                        // VMs are deleted one at a time using their cluster and system IDs. At the
                        // first failure the error code is logged, the service restarted and the
                        // loop stopped, so the remaining VMs are left as they were.
                        foreach (var vm in vms)
                        {
                        response = JsonConvert.DeserializeObject<ResponseRoot>(
                            ApiCalls(
                                $"https://127.0.0.1:35112/UserInterfaceService/service/deleteVirtualMachine?clusterId={vm.ClusterId}&virtualMachineSystemId={vm.VirtualMachineSystemId}"
                                , null)
                        );
                        if (!response.d.Success)
                        {
                            Tracer.Info("Failed to Unconfigure VMs doing a fallback: "+ response.d.ErrorCode, this);
                            migrationHelper.RestartService();
                            break;
                        }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This also catches the failed-authentication exception, so any error
                        // inside the task ends in RestartService.
                        Tracer.Info("Failed to Ubconfigure VMs doing a fallback", ex, this);
                        migrationHelper.RestartService();
                    }
                });
                // HandleAfterMigration can run while the task is still working. Wait then holds
                // the request until the task finishes, and since the task catches its own
                // exceptions, Ok is returned even after a fallback restart.
                agentService.HandleAfterMigration();
                t.Wait();
                return Ok();
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this);
                return InternalServerError();
            }
        }

        /// <summary>
        /// Sends a POST with an ASCII-encoded body when postData is not blank, and a GET otherwise.
        /// The whole response is read and logged with the URL, and a blank body is returned as
        /// null. Deserializing that null in the callers throws, which the task's catch handles. A
        /// non-success HTTP status makes GetResponse throw a WebException, which reaches the same
        /// catch.
        /// </summary>
        private string ApiCalls(string url, string postData)
        {
            WebRequest request = WebRequest.Create(url);
            request.ContentType = "application/json";

            //POST
            if (!string.IsNullOrWhiteSpace(postData))
            {
                request.Method = "POST";
                var stream = request.GetRequestStream();
                var buffer = Encoding.ASCII.GetBytes(postData);
                stream.Write(buffer, 0, buffer.Length);
                stream.Close();
            }
            //GET ONLY
            else
            {
                request.Method = "GET";
            }

            var dataResult = new System.IO.StreamReader(request.GetResponse().GetResponseStream()).ReadToEnd();
            Tracer.Info(url+"¦" + dataResult, this);

            return string.IsNullOrWhiteSpace(dataResult) ? null : dataResult;
        }
    }

    /// <summary>
    /// Wraps the service reply under a property named d, whose Success and ErrorCode are what
    /// MigrateVms checks.
    /// </summary>
    public class ResponseRoot
    {
        public BaseResponse d { get; set; }
    }
}
