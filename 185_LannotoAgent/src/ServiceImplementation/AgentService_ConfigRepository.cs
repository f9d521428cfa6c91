/*
 * Exposes the agent's config-database operations as service methods. Almost every method first
 * checks the session token, then opens a config context and a unit of work (read-only for lookups,
 * writable for changes), does its reads or writes, and reports the outcome through Response.Map.
 * Out parameters are assigned before the try block, so a caller that gets a validation failure or
 * an error still receives a defined default value. A failed token check returns FailedValidation
 * with a code unique to that method. Any exception is wrapped as the inner exception of a new one
 * carrying a second method-specific code and returned as ErrorFromException. Writing methods call
 * SaveChanges once, at the end of their unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Config;

namespace Lannoto.Agent.ServiceImplementation
{
    /// <summary>
    /// AgentService methods that interact with the config database
    /// </summary>
    public partial class AgentService
    {
        /// <summary>
        /// Upserts pools together with their backup locations. A pool with no ID is created under a
        /// fresh GUID. A pool that has an ID has all its stored locations deleted, and its incoming
        /// locations are re-inserted as new rows. Each pool's locations are then numbered by
        /// Priority in enumeration order and created or updated. All changes belong to one unit of
        /// work and are saved together. The output is the same input objects, now carrying the IDs
        /// and priorities assigned here.
        /// </summary>
        public AgentServiceReturn ConfigUpsertBackupLocationPools(string sessionToken, IEnumerable<BackupLocationPool> backupLocationPools, out IEnumerable<BackupLocationPool> updatedBackupLocationPools)
        {
            // Defaults to an empty list, so a validation failure or an exception hands the caller
            // an empty result rather than the input.
            updatedBackupLocationPools = new List<BackupLocationPool>();

            try
            {
                // The token is checked before any database access, so a rejected call writes
                // nothing.
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_193"), null, ""); }

                // The argument false requests a writable unit of work. Both the unit and the
                // context are disposed when the block ends, whether it completes or throws.
                using (IConfigContext configContext = configProvider.DbContext)
                using (IConfigUow uow = configContext.CreateUnitOfWork(false))
                {
                    //define some variables used within loops
                    int priorityForLoop;


                    //handle updating backup location pools / backup locations
                    foreach (BackupLocationPool locationPool in backupLocationPools)
                    {
                        //either update or insert new
                        if (string.IsNullOrEmpty(locationPool.ID))
                        {
                            //create sql guid
                            locationPool.ID = Guid.NewGuid().ToString();
                            // The ID is set on the object before Create, so the location loop
                            // below can stamp this pool's ID onto new locations.
                            uow.BackupLocationPools.Create(locationPool);
                        }
                        else
                        {
                            //clear existing backup locations
                            var existingBackupLocations = uow.BackupLocations.GetByPoolId(locationPool.ID);
                            // Removes every stored location of this pool by ID. Any location
                            // missing from the incoming list is gone after the save, because only
                            // the incoming locations are re-inserted.
                            uow.BackupLocations.Delete(existingBackupLocations.Select(x => x.ID));

                            //set backup locations not to save their id, so they all are inserted a-new
                            foreach (BackupLocation backupLocation in locationPool.BackupLocations)
                            {
                                // Clearing the IDs sends every location of an existing pool into
                                // the create branch below. The update branch is reached only for
                                // locations of a new pool that already carry an ID.
                                backupLocation.ID = null;
                            }

                            // The pool row is updated after its old locations are queued for
                            // deletion. Both changes are committed by the single SaveChanges
                            // below.
                            uow.BackupLocationPools.Update(locationPool);
                        }

                        //priorities run 1,2,3...
                        priorityForLoop = 0;

                        //insert / update backup locations
                        foreach (var backupLocation in locationPool.BackupLocations)
                        {
                            //update priority
                            priorityForLoop++;
                            // The counter restarts at zero for each pool, so priority is purely
                            // positional. For example, a pool listing locations A, B, C gives them
                            // priorities 1, 2 and 3, even if they previously had other values.
                            backupLocation.Priority = priorityForLoop;

                            //insert / update
                            if (string.IsNullOrEmpty(backupLocation.ID))
                            {
                                //create sql guid
                                backupLocation.ID = Guid.NewGuid().ToString();

                                // The pool ID is set on the location object and is also linked
                                // through AssignPoolToBackupLocation right after Create.
                                backupLocation.BackupLocationPoolId = locationPool.ID;
                                uow.BackupLocations.Create(backupLocation);
                                uow.BackupLocations.AssignPoolToBackupLocation(locationPool.ID, backupLocation.ID);

                            }
                            else
                            {
                                // Reached only for a location that arrived with an ID inside a
                                // pool that was just created.
                                uow.BackupLocations.Update(backupLocation);
                            }
                        }
                    }

                    // The only save point. If anything above throws, this line is not reached, but
                    // the in-memory IDs and priorities already written onto the input objects
                    // remain.
                    uow.SaveChanges();
                }

                //the input pools were updated in place, so return them
                updatedBackupLocationPools = backupLocationPools;

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                // The original exception becomes the inner exception, so its details travel back
                // alongside the method's error code.
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_007", ex), null, "");
            }
        }
        /// <summary>
        /// Checks whether another stored pool already points at the same place as the given pool,
        /// comparing only the first backup location of each pool. The ID of the first match is
        /// returned in the out string, which stays empty when nothing matches. The result is
        /// Success either way. A secondary pool whose first location is a local disk is never
        /// checked and always yields an empty ID. The given pool must have at least one location;
        /// otherwise First() throws and the call returns ErrorFromException.
        /// </summary>
        public AgentServiceReturn ConfigBackupLocationPoolExists(string sessionToken, BackupLocationPool backupLocationPool, out string existingBackupLocationPoolId)
        {
            // Empty string means "no duplicate found". Callers test this value, not the result
            // code.
            existingBackupLocationPoolId = string.Empty;

            try
            {
                // The token is verified before the pool's locations are inspected.
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_194"), null, ""); }

                //secondary pools on a local disk are not validated
                if (backupLocationPool.IsPrimary || backupLocationPool.BackupLocations.First().LocationType != LocationType.LocalDisk)
                {
                    // Reached only for primary pools, or for secondary pools whose first location
                    // is not a local disk. A read-only unit would suffice here, but a writable one
                    // is opened; nothing is saved.
                    using (IConfigContext configContext = configProvider.DbContext)
                    using (IConfigUow uow = configContext.CreateUnitOfWork(false))
                    {
                        // The candidate's IsPrimary flag is passed to the pool lookup, so the
                        // comparison set depends on whether a primary or secondary pool is being
                        // validated.
                        var pools = uow.BackupLocationPools.Get(backupLocationPool.IsPrimary);

                        // Only the first location of the candidate is compared, matching the
                        // single-location comparison made against each stored pool.
                        var backupLocationToAddOrEdit = backupLocationPool.BackupLocations.First();

                        // Stored pools are scanned in the order returned. The first match wins and
                        // ends the loop.
                        foreach (var pool in pools)
                        {
                            //exlude this same pool by id as it be being validated / edited
                            if (pool.ID == backupLocationPool.ID)
                                continue;

                            //pools beign checked based on backup location type
                            var isAlreadyExisting = false;

                            // Each stored pool must have at least one location, or First() throws
                            // and the whole check fails.
                            var poolsBackupLocation = pool.BackupLocations.First();

                            //same location type (local/remote network /cloud) to check for duplicates
                            if (backupLocationToAddOrEdit.LocationType == poolsBackupLocation.LocationType)
                            {
                                // Locations of different types are never duplicates, so the switch
                                // runs only when the types agree.
                                switch (backupLocationToAddOrEdit.LocationType)
                                {
                                    // A local match needs the same volume serial number, the same
                                    // directory (a null candidate directory compares as empty),
                                    // and the same host connection. That means both have no
                                    // ConnectedToHost, or both have one with equal IDs. For
                                    // example, two locations on the same volume, both using
                                    // directory "Backups" with no host, are duplicates.
                                    case LocationType.LocalDisk:
                                        //handle local type
                                        var localPoolsBackupLocation = poolsBackupLocation as LocalBackupLocation;
                                        var localBackupLocationToAddOrEdit = backupLocationToAddOrEdit as LocalBackupLocation;

                                        // Only the stored location's cast is checked for null
                                        // here; the candidate is assumed to be a
                                        // LocalBackupLocation whenever its type is LocalDisk.
                                        if (localPoolsBackupLocation != null)
                                            isAlreadyExisting = localPoolsBackupLocation.VolumeSerialNumber == localBackupLocationToAddOrEdit.VolumeSerialNumber &&
                                                                localPoolsBackupLocation.Directory == (localBackupLocationToAddOrEdit.Directory ?? "") &&
                                                                ((localBackupLocationToAddOrEdit.ConnectedToHost == null && localPoolsBackupLocation.ConnectedToHost == null) || (localBackupLocationToAddOrEdit.ConnectedToHost != null && localPoolsBackupLocation.ConnectedToHost != null && localBackupLocationToAddOrEdit.ConnectedToHost.ID == localPoolsBackupLocation.ConnectedToHost.ID));

                                        break;
                                    // A network match needs the same UNC path. On top of that, the
                                    // credentials must either compare equal with ==, or share both
                                    // domain and username.
                                    case LocationType.RemoteNetworkServer:
                                        //handle network type, test base details (uncpath), then test credential details. either credential id or the actual details make them the same if domain/username is same
                                        var networkPoolsBackupLocation = poolsBackupLocation as NetworkBackupLocation;
                                        var networkBackupLocationToAddOrEdit = backupLocationToAddOrEdit as NetworkBackupLocation;

                                        // The username comparison casts both credentials to
                                        // UserAccountCredential. A credential of another type
                                        // throws InvalidCastException, which surfaces as
                                        // ErrorFromException.
                                        if (networkPoolsBackupLocation != null && networkBackupLocationToAddOrEdit != null)
                                            isAlreadyExisting = networkBackupLocationToAddOrEdit.UncPath == networkPoolsBackupLocation.UncPath && (networkPoolsBackupLocation.Credential == networkBackupLocationToAddOrEdit.Credential || (networkPoolsBackupLocation.Credential.Domain == networkBackupLocationToAddOrEdit.Credential.Domain && ((UserAccountCredential)networkPoolsBackupLocation.Credential).Username == ((UserAccountCredential)networkBackupLocationToAddOrEdit.Credential).Username));

                                        break;
                                    // A cloud match needs the same server address. On top of that,
                                    // the credentials must either compare equal with ==, or have
                                    // the same Username.
                                    case LocationType.Cloud:
                                        //handle cloud type, test base details (server address), then test credential details / username
                                        var cloudPoolsBackupLocation = poolsBackupLocation as ServerBackupLocation;
                                        var cloudBackupLocationToAddOrEdit = backupLocationToAddOrEdit as ServerBackupLocation;

                                        if (cloudPoolsBackupLocation != null && cloudBackupLocationToAddOrEdit != null)
                                            isAlreadyExisting = cloudPoolsBackupLocation.ServerAddress == cloudBackupLocationToAddOrEdit.ServerAddress && (cloudPoolsBackupLocation.Credential == cloudBackupLocationToAddOrEdit.Credential || cloudPoolsBackupLocation.Credential.Username == cloudBackupLocationToAddOrEdit.Credential.Username);

                                        break;
                                    default:
                                        // Any location type other than the three handled throws.
                                        // The outer catch turns this into ErrorFromException.
                                        throw new ArgumentOutOfRangeException();
                                }


                            }

                            if (isAlreadyExisting)
                            {
                                // Records the matching pool's ID for the caller, then breaks out
                                // of the pool scan.
                                existingBackupLocationPoolId = pool.ID;
                                break;
                            }
                        }
                    }
                }

                // Success is returned whether or not a duplicate was found.
                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_008", ex), null, "");
            }
        }
        /// <summary>
        /// Deletes the pools with the given IDs in one unit of work and one save.
        /// </summary>
        public AgentServiceReturn ConfigDeleteBackupLocationPools(string sessionToken, IEnumerable<string> backupLocationPoolIds)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_195"), null, ""); }

                using (IConfigContext configContext = configProvider.DbContext)
                using (IConfigUow uow = configContext.CreateUnitOfWork(false))
                {
                    // The whole ID list is handed to the repository in a single call.
                    uow.BackupLocationPools.Delete(backupLocationPoolIds);
                    uow.SaveChanges();
                }

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_009", ex), null, "");
            }
        }
        /// <summary>
        /// Points the listed virtual machines at one pool. The IDs, the pool ID and the primary
        /// flag are passed straight to the repository, and the change is committed in one save.
        /// </summary>
        public AgentServiceReturn ConfigUpdateVirtualMachinesBackupLocationPool(string sessionToken, IEnumerable<string> virtualMachinesToUpdate, string backupLocationPoolId, bool primary)
        {


            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_196"), null, ""); }

                using (IConfigContext configContext = configProvider.DbContext)
                using (IConfigUow uow = configContext.CreateUnitOfWork(false))
                {
                    uow.VirtualMachines.UpdateBackupLocationPool(virtualMachinesToUpdate, backupLocationPoolId, primary);
                    uow.SaveChanges();
                }

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_010", ex), null, "");
            }
        }
        /// <summary>
        /// Builds four dashboard flags from the config database and the job manager. HasHosts is
        /// set when any custom host exists. HasBackupLocations is set when any backup location
        /// exists. HasAssignedLocations is set when any VM summary names a primary pool.
        /// HasBackedUp is set when any VM has LastBackupResult above zero, or else when the job
        /// manager reports any in-progress work. Flags that are never set keep the defaults of the
        /// new DashboardShortcuts.
        /// </summary>
        public AgentServiceReturn ConfigGetDashboardFlags(string sessionToken, out DashboardShortcuts shortcuts)
        {
            // Initialise the output (this is also necessary to avoid the C# compiler from throwing a compilation error when assigning to this out parameter)
            shortcuts = new DashboardShortcuts();

            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_197"), null, ""); }

                using (IConfigContext configContext = configProvider.DbContext)
                using (IConfigUow uow = configContext.CreateUnitOfWork(true))
                {
                    // Only hosts of type Custom count toward HasHosts.
                    var hosts = uow.Hosts.Get(HostType.Custom, false);
                    if (hosts != null && hosts.Any())
                    {
                        shortcuts.HasHosts = true;
                    }

                    // Any backup location at all counts, whether or not it belongs to a pool.
                    var backupLocations = uow.BackupLocations.Get();
                    if (backupLocations != null && backupLocations.Any())
                    {
                        shortcuts.HasBackupLocations = true;
                    }
                    
                    // Only the out parameter is used; the AgentServiceReturn of this call is
                    // discarded. A failure there is therefore silent and simply leaves the
                    // VM-based flags unset when vms is null.
                    IEnumerable<VirtualMachineSummary> vms;
                    // Reuses the caller's session token and passes an empty identifier list.
                    GetVirtualMachineSummary(sessionToken, new List<ClusterVmIdentifier>(), out vms);

                    if (vms != null)
                    {
                        // Materialises the sequence once, so the two Any checks below do not
                        // enumerate it twice.
                        var vmsList = vms as IList<VirtualMachineSummary> ?? vms.ToList();

                        // Each summary's BackupLocationsSummary is dereferenced without a null
                        // check.
                        shortcuts.HasAssignedLocations = vmsList.Any(x => !string.IsNullOrEmpty(x.BackupLocationsSummary.PrimaryBackupLocationPoolId));

                        // LastBackupResult is compared numerically against zero. Only values above
                        // zero count as having backed up.
                        shortcuts.HasBackedUp = vmsList.Any(x => x.LastBackupResult > 0);
                    }
                }

                // Check if the user has launched a manual task and we're in the middle of running that task
                try
                {
                    // Short-circuit evaluation means the job manager is queried only when no VM
                    // already shows a backup.
                    if (!shortcuts.HasBackedUp && this.JobManager.GetProgress().Any())
                    {
                        shortcuts.HasBackedUp = true;
                    }
                }
                catch (Exception ex1)
                {
                    // A job-manager failure is only traced. The flags gathered so far are still
                    // returned with Success.
                    logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Could not check whether there are pending operations from Job Manager", ex1);
                }

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_011", ex), null, "");
            }
        }
        /// <summary>
        /// Delegates schema creation to the config provider once the token passes.
        /// </summary>
        public AgentServiceReturn CreateConfigSchema(string sessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_198"), null, ""); }

                configProvider.CreateConfigSchema();
                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_012", ex), null, "");
            }
        }
        /// <summary>
        /// Passes the settings object to the config provider to save, after the token check.
        /// </summary>
        public AgentServiceReturn SaveAppSavedSettings(string sessionToken, AppSavedSetting appSavedSetting)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_199"), null, ""); }

                configProvider.SaveAppSavedSettings(appSavedSetting);
                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_013", ex), null, "");
            }
        }
        /// <summary>
        /// Passes the connection details to the config provider's protected-settings save, after
        /// the token check.
        /// </summary>
        public AgentServiceReturn SaveProtectedSavedSettings(string sessionToken, ConnectionDetail connectionDetails)
        {
            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_200"), null, ""); }

                configProvider.SaveProtectedSavedSettings(connectionDetails);
                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_014", ex), null, "");
            }
        }
        /// <summary>
        /// When get is true, reports in dismissed whether the retention-notification global exists.
        /// When get is false, sets that global to true and saves, and dismissed stays false. This
        /// method obtains its context from providerFactory.Config rather than configProvider.
        /// </summary>
        public AgentServiceReturn RetentionNotificationFlag(string sessionToken, bool get, out bool dismissed)
        {
            dismissed = false;

            try
            {
                using (IConfigContext ctx = this.providerFactory.Config.DbContext)
                {
                    if (get)
                    {
                        using (IConfigUow uow = ctx.CreateUnitOfWork(readOnly: true))
                        {
                            Global retentionNotificationFlag = uow.Globals.Get(Lannoto.Resources.Strings.Globals.RetentionNotificationSeen);
                            // Only the presence of the record is tested, not its stored value. A
                            // stored false would still read as dismissed.
                            dismissed = retentionNotificationFlag != null;
                        }
                    }
                    else
                    {
                        using (IConfigUow uow = ctx.CreateUnitOfWork(readOnly: false))
                        {
                            // Each set call writes the value true under the same key. The read
                            // path above then sees the record as present.
                            uow.Globals.Set(Lannoto.Resources.Strings.Globals.RetentionNotificationSeen, true);

                            // Commits the write before the unit of work is disposed.
                            uow.SaveChanges();
                        }
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_015", ex), null, "");
            }
        }
        /// <summary>
        /// Returns the provider's saved app settings. The out value stays null if validation fails
        /// or an exception occurs.
        /// </summary>
        public AgentServiceReturn GetAppSavedSettings(string sessionToken, out AppSavedSetting appSavedSetting)
        {
            appSavedSetting = null;

            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_201"), null, ""); }

                appSavedSetting = configProvider.GetAppSavedSettings();
                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_016", ex), null, "");
            }
        }
        /// <summary>
        /// Returns the provider's protected connection settings. The out value stays null on a
        /// validation failure or an exception.
        /// </summary>
        public AgentServiceReturn GetProtectedSavedSettings(string sessionToken, out ConnectionDetail connectionDetail)
        {
            connectionDetail = null;

            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_202"), null, ""); }

                connectionDetail = configProvider.GetProtectedSavedSettings();
                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_017", ex), null, "");
            }
        }
        /// <summary>
        /// Loads one host by ID, choosing between the details-only lookup and the full lookup based
        /// on getHostDetailsOnly. Both calls receive false as their second argument.
        /// </summary>
        public AgentServiceReturn ConfigGetHost(string sessionToken, string hostId, bool getHostDetailsOnly, out Host host)
        {
            host = null;

            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_203"), null, ""); }

                using (IConfigContext configContext = configProvider.DbContext)
                using (IConfigUow uow = configContext.CreateUnitOfWork(true))
                {
                    if (getHostDetailsOnly)
                    {
                        host = uow.Hosts.GetHostDetailsOnly(hostId, false);
                    }
                    else
                    {
                        host = uow.Hosts.Get(hostId, false);
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_018", ex), null, "");
            }
        }
        /// <summary>
        /// Matches requested host names against all custom hosts, ignoring case. Each found host is
        /// keyed by its index in hostNames. For example, names ["alpha", "BETA"], with only a host
        /// named "beta" stored, give {1: beta}.
        /// </summary>
        public AgentServiceReturn ConfigHostExists(string sessionToken, List<string> hostNames, out Dictionary<int, Host> existingHosts)
        {
            // An empty dictionary, not null, is returned when nothing matches or the call fails.
            existingHosts = new Dictionary<int, Host>();

            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_204"), null, ""); }
                
                using (IConfigContext configContext = configProvider.DbContext)
                using (IConfigUow uow = configContext.CreateUnitOfWork(false))
                {
                    // All custom hosts are loaded once and then searched in memory for each name.
                    var allHosts = uow.Hosts.Get(HostType.Custom, false).ToList();
                    
                    for (int i = 0; i < hostNames.Count; i++)
                    {
                        // Uses invariant-culture case-insensitive comparison. SingleOrDefault
                        // throws if two hosts differ only by case, and that throw returns
                        // ErrorFromException.
                        Host host = allHosts.SingleOrDefault(h => string.Compare(h.Name, hostNames[i], StringComparison.InvariantCultureIgnoreCase) == 0);
                        if (host != null)
                        {
                            // Attaches the host's cluster to the returned object. The unit is
                            // writable, but SaveChanges is never called, so nothing is persisted.
                            host.Cluster = uow.Clusters.Get(host.ClusterId, false);
                            // Keying by index means a name repeated in the list yields separate
                            // entries for each position.
                            existingHosts.Add(i, host);
                        }
                    }
                }

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_019", ex), null, "");
            }
        }
        /// <summary>
        /// Looks up clusters for the given host names in a read-only unit of work. The out value
        /// stays null on a validation failure or an error.
        /// </summary>
        public AgentServiceReturn ConfigGetClusters(string sessionToken, List<string> hostNames, out IEnumerable<HostCluster> hostClusters)
        {
            hostClusters = null;

            try
            {
                if (!VerifySessionToken(sessionToken)) { return Response.Map(AgentServiceReturnResult.FailedValidation, new Exception("ALTERR_AGENTSERVICE_205"), null, ""); }

                using (IConfigContext configContext = configProvider.DbContext)
                using (IConfigUow uow = configContext.CreateUnitOfWork(readOnly: true))
                {
                    hostClusters = uow.Clusters.Get(hostNames);
                }

                return Response.Map(AgentServiceReturnResult.Success, null, null, "");
            }
            catch (Exception ex)
            {
                return Response.Map(AgentServiceReturnResult.ErrorFromException, new Exception("ALTERR_AGENTSERVICE_020", ex), null, "");
            }
        }
    }
}
