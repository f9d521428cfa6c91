/*
 * Wraps agent host configuration calls for the user interface: listing hosts as briefs with
 * license data, storing an authentication token for a host and its backup agent, and creating or
 * reactivating a host by name. Each method does its remote work inside an AgentProxyUsing
 * callback, writes the results to locals that the callback captures, and reads them after the call
 * returns. Out parameters are filled from those locals only at that point.
 * Session.Instance.SessionToken is passed on every agent call.
 */
using Lannoto.Contracts.Data.Services;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService
    {
        /// <summary>
        /// The returned status is the host query's alone, so the license call does not affect it.
        /// License data reaches each brief through HostMapper.Map.
        /// </summary>
        public ServiceReturn HostsGetBriefs(
            out List<HostBrief> hostBriefs,
            bool checkType = false,
            bool loadClusterDetails = true,
            bool checkConnectedLocations = false,
            bool includeRestoreHost = false,
            HostType hostType = HostType.Undefined)
        {
            // Set first so that callers get an empty list, not null, when the agent returns no
            // host list.
            hostBriefs = new List<HostBrief>();

            ServiceReturn hostsResult = null;
            IEnumerable<Vmb.SharedContracts.Data.Config.Host> hostList = null;
            ServiceReturn<List<Vmb.SharedContracts.Data.Licensing.LicenseDetails>> licenseReturn = null;

            AgentProxyUsing((serviceProxy) =>
            {
                // With checkType the query is filtered by hostType, cast to the shared-contract
                // enum, and checkConnectedLocations is not sent. Without it all hosts are
                // requested and hostType is ignored.
                if (checkType)
                {
                    hostsResult = serviceProxy.ConfigGetHostsByType(
                        Session.Instance.SessionToken,
                        out hostList,
                        (Vmb.SharedContracts.Data.Config.HostType)hostType,
                        loadClusterDetails,
                        includeRestoreHost);
                }
                else
                {
                    hostsResult = serviceProxy.ConfigGetHosts(Session.Instance.SessionToken,
                        out hostList,
                        loadClusterDetails,
                        checkConnectedLocations,
                        includeRestoreHost);
                }

                licenseReturn = serviceProxy.GetLicenses(Session.Instance.SessionToken, false);
            });

            if (hostList != null)
            {
                // If GetLicenses returned null, the ?. operator passes null license data to the
                // mapper.
                hostBriefs = hostList.Select((s) => HostMapper.Map(s, licenseReturn?.ReturnData)).ToList();
            }

            return hostsResult;
        }

        /// <summary>
        /// Authenticates against the host described by the brief to get a token. Only when that
        /// succeeds and the brief already has an Id is the token stored on the host record, and
        /// also on the host's backup agent when the agent lookup succeeds and finds one. The status
        /// returned is the authentication result.
        /// </summary>
        public ServiceReturn HostSaveData(HostBrief hostBrief)
        {
            ServiceReturn authResult = null;
            string authToken = null;
            ServiceReturn saveResult = null;
            ServiceReturn getResult = null;

            AgentProxyUsing((serviceProxy) =>
            {
                authResult = serviceProxy.Authenticate(Session.Instance.SessionToken,
                    HostMapper.MapHost(hostBrief),
                    out authToken);

                if (authResult.ReturnResult == ServiceReturnResult.Success && !string.IsNullOrEmpty(hostBrief.Id))
                {
                    saveResult = serviceProxy.ConfigSetHostAuthenticationToken(Session.Instance.SessionToken, hostBrief.Id, authToken);

                    getResult = serviceProxy.ConfigGetBackupAgentByHost(Session.Instance.SessionToken, hostBrief.Id, out var backupAgent);

                    if (getResult.ReturnResult == ServiceReturnResult.Success && backupAgent != null)
                    {
                        saveResult = serviceProxy.ConfigSetBackupAgentAuthenticationToken(Session.Instance.SessionToken, backupAgent.Id, authToken);
                    }
                }
            });

            return authResult;
        }

        /// <summary>
        /// Looks the host up by HostName. A match in the same cluster, or one marked removed, is
        /// reactivated, moved to the brief's cluster, updated and given a trial key. A match in
        /// another cluster causes no write. When there is no match, the brief is created as a new
        /// host.
        /// </summary>
        public ServiceReturn HostSave(HostBrief hostBrief, out string hostId, out bool clusterError)
        {
            clusterError = false;
            hostId = null;

            ServiceReturn queryResult = null;
            string savedHostId = null;
            ServiceReturn dbResult = null;
            bool success = false;
            bool hasClusterError = false;

            AgentProxyUsing((serviceProxy) =>
            {
                queryResult = serviceProxy.ConfigHostExists(Session.Instance.SessionToken, new List<string> { hostBrief.HostName }, out var hosts);

                if (queryResult.ReturnResult == ServiceReturnResult.Success)
                {
                    if (hosts.Any())
                    {
                        // Only the first match is used, even if the name query returns several
                        // entries.
                        var kvp = hosts.First();

                        var host = kvp.Value;

                        if (host.ClusterId == hostBrief.ClusterId || host.Removed == true)
                        {
                            HostBrief updateHositBrief = HostMapper.Map(host); ;

                            updateHositBrief.Removed = false;
                            updateHositBrief.ClusterId = hostBrief.ClusterId;
                            savedHostId = updateHositBrief.Id;

                            dbResult = serviceProxy.ConfigUpdateHosts(Session.Instance.SessionToken,
                                new List<Contracts.Data.Config.DatabaseMappings.HostDei> { HostMapper.Map(updateHositBrief) },
                                out success);

                            serviceProxy.GenerateAndAssignTrialKey(Session.Instance.SessionToken, HostMapper.MapHost(updateHositBrief), out var l);

                            // These return statements leave only the callback, not HostSave; the
                            // captured locals carry the outcome out.
                            return;
                        }

                        // Example: the existing host has ClusterId "A", the brief asks for "B" and
                        // Removed is false. In that case nothing is written, clusterError comes
                        // back true, hostId stays null and the status is Error.
                        hasClusterError = true;
                        return;
                    }

                    dbResult = serviceProxy.ConfigCreateHosts(Session.Instance.SessionToken,
                        new List<Contracts.Data.Config.DatabaseMappings.HostDei> { HostMapper.Map(hostBrief, null) },
                        false,
                        false,
                        out var hostDeis);

                    // Materialized once so that Any, First and the loop below do not enumerate the
                    // agent's result again.
                    var hostDeisAsList = hostDeis as IList<Contracts.Data.Config.DatabaseMappings.HostDei> ?? hostDeis.ToList();

                    success = hostDeisAsList.Any();

                    // hostId comes from the first created entry even if dbResult is not Success.
                    // Trial keys, though, are assigned only on Success.
                    if (success)
                    {
                        savedHostId = hostDeisAsList.First().Id;
                    }

                    if (dbResult.ReturnResult == ServiceReturnResult.Success)
                    {
                        foreach (var hostDei in hostDeisAsList)
                        {
                            var newHost = HostMapper.MapHost(hostDei);

                            serviceProxy.GenerateAndAssignTrialKey(Session.Instance.SessionToken, newHost, out var l);
                        }
                    }
                }
            });

            hostId = savedHostId;
            clusterError = hasClusterError;

            if (hasClusterError)
            {
                return new ServiceReturn() { ReturnResult = ServiceReturnResult.Error };
            }

            // When the existence query failed, dbResult was never set, so the query's own status
            // is returned.
            return dbResult ?? queryResult;
        }
    }
}
