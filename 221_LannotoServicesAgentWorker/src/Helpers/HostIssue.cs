/*
 * Keeps per-host problem state in collections owned by the injected session provider.
 * HostDiscrepancies maps a host ID to an issue pair that holds the host and its flagged issues.
 * Handle adds, updates or drops that entry, and the Seek overloads and other queries read it back.
 * DiscoveryList and InstallingList map a host ID or address to a boolean in-progress flag, set by
 * the InProgress methods and cleared by the Finished methods. Every method locks the collection
 * object it touches, so other code sharing these collections must lock the same object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Interfaces;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    public class HostIssue : IHostIssue
    {
        /// <summary>
        /// Only holder of state; all collections read or changed here belong to this provider.
        /// </summary>
        private ISessionProvider sessionProvider;

        public HostIssue(
            ISessionProvider sessionProvider)
        {
            this.sessionProvider = sessionProvider;
        }

        public HostBase Seek(string hostId)
        {
            try 
            {
                lock (sessionProvider.HostDiscrepancies)
                {
                    // An unknown ID returns null rather than throwing.
                    return sessionProvider.HostDiscrepancies.ContainsKey(hostId) ? sessionProvider.HostDiscrepancies[hostId].Host : null;
                }
            }
            catch (Exception e)
            {
                // Any exception is traced and swallowed, so callers cannot tell a failure from a
                // host with no entry.
                Tracer.Info("Seek Host", e);
                return null;
            }
        }

        public IEnumerable<HostBase> Seek(HostIssueType hostIssueType)
        {
            // Because this method is an iterator, the lock is taken only when enumeration starts
            // and stays held until the caller finishes or disposes the enumeration.
            lock (sessionProvider.HostDiscrepancies)
            {
                foreach (var current in sessionProvider.HostDiscrepancies)
                {
                    // Each entry is tested only against the requested issue type; a type with no
                    // case here yields nothing.
                    switch (hostIssueType)
                    {
                        case HostIssueType.Version:
                            if (current.Value.IncompatibleVersion())
                            {
                                yield return current.Value.Host;
                            }
                            break;
                        case HostIssueType.License:
                            if (current.Value.LicenseIssues())
                            {
                                yield return current.Value.Host;
                            }
                            break;
                        case HostIssueType.SwitchedOff:
                            if (current.Value.SwitchedOff())
                            {
                                yield return current.Value.Host;
                            }
                            break;
                        case HostIssueType.MissingOsType:
                            if (current.Value.MissingHostOsType())
                            {
                                yield return current.Value.Host;
                            }
                            break;
                    }
                }
            }
        }

        public bool AnyIssues()
        {
            lock (sessionProvider.HostDiscrepancies)
            {
                // True as soon as one entry reports issues; an empty collection gives false.
                return sessionProvider.HostDiscrepancies.Any(x => x.Value.HasIssues());
            }
        }

        public List<string> GetHostIdsWithDisconnectionIssues()
        {
            lock (sessionProvider.HostDiscrepancies)
            {
                // ToList runs inside the lock, so the caller gets a snapshot of keys rather than a
                // live query over the shared collection.
                return sessionProvider.HostDiscrepancies
                    .Where(w => w.Value.SwitchedOff() || w.Value.IncompatibleVersion())
                    .Select(s => s.Key)
                    .ToList();
            }
        }

        /// <summary>
        /// Both the type and the flag go to FlagIssue on an existing entry, and the pair decides
        /// what changes. An entry is created only for an unknown host when the flag is None.
        /// </summary>
        public void Handle(HostBase host, HostIssueType hostIssueType, HostIssueFlag hostIssueFlag = HostIssueFlag.None)
        {
            try
            {
                lock (sessionProvider.HostDiscrepancies)
                {
                    if (sessionProvider.HostDiscrepancies.ContainsKey(host.ID))
                    {
                        var hostPair = sessionProvider.HostDiscrepancies[host.ID];

                        // The pair's issue set is changed here, so HasIssues below reflects the
                        // state after this flag.
                        hostPair.FlagIssue(hostIssueType, hostIssueFlag, null);

                        // Once the last issue is gone, the entry is dropped entirely, so lookups
                        // return null for that host.
                        if (!hostPair.HasIssues())
                        {
                            // clear issue if there aren't any other flags
                            Remove(host);
                        }
                        else
                        {
                            // Stores the pair back under the same key.
                            sessionProvider.HostDiscrepancies[host.ID] = hostPair;
                        }
                    }
                    else if (hostIssueFlag.Equals(HostIssueFlag.None))
                    {
                        var issues = new List<HostIssueType> { hostIssueType };

                        if (issues.Count > 0)
                        {
                            // add the new flag
                            sessionProvider.HostDiscrepancies.Add(host.ID, new HostIssuePair(host, issues));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A null host or any other failure is traced and swallowed, and the collection is
                // left as it was before the failing step.
                Tracer.Info("Handle Host Issue", e);
            }
        }

        /// <summary>
        /// Missing IDs are ignored; failures are traced rather than thrown.
        /// </summary>
        private void Remove(IIdentifiable host)
        {
            try
            {
                lock (sessionProvider.HostDiscrepancies)
                {
                    if (sessionProvider.HostDiscrepancies.ContainsKey(host.ID))
                    {
                        sessionProvider.HostDiscrepancies.Remove(host.ID);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Info("Remove Host Issue", e);
            }
        }

        #region Host Discovery

        /// <summary>
        /// Upserts the flag for each ID, skipping null or empty IDs; a repeated ID ends with the
        /// same flag. A null list throws, since nothing here catches it.
        /// </summary>
        public void DiscoveryInProgress(List<string> hostIds, bool flag)
        {
            lock (sessionProvider.DiscoveryList)
            {
                foreach (var hostId in hostIds)
                {
                    if (!string.IsNullOrEmpty(hostId))
                    {
                        if (sessionProvider.DiscoveryList.ContainsKey(hostId))
                        {
                            sessionProvider.DiscoveryList[hostId] = flag;
                        }
                        else
                        {
                            sessionProvider.DiscoveryList.Add(hostId, flag);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes each listed ID that is present; unknown, null or empty IDs are skipped.
        /// </summary>
        public void DiscoveryFinished(List<string> hostIds)
        {
            lock (sessionProvider.DiscoveryList)
            {
                foreach (var hostId in hostIds)
                {
                    if (!string.IsNullOrEmpty(hostId) && sessionProvider.DiscoveryList.ContainsKey(hostId))
                    {
                        sessionProvider.DiscoveryList.Remove(hostId);
                    }
                }
            }
        }

        #endregion
        
        #region Host install

        /// <summary>
        /// Same upsert rule as DiscoveryInProgress, but the entries are keyed by host address in
        /// the installing collection.
        /// </summary>
        public void InstallingInProgress(List<string> hostAddresses, bool flag)
        {
            lock (sessionProvider.InstallingList)
            {
                foreach (var hostAddress in hostAddresses)
                {
                    if (!string.IsNullOrEmpty(hostAddress))
                    {
                        if (sessionProvider.InstallingList.ContainsKey(hostAddress))
                        {
                            sessionProvider.InstallingList[hostAddress] = flag;
                        }
                        else
                        {
                            sessionProvider.InstallingList.Add(hostAddress, flag);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Clears the install entries for the given addresses; addresses not present are ignored.
        /// </summary>
        public void InstallingFinished(List<string> hostAddresses)
        {
            lock (sessionProvider.InstallingList)
            {
                foreach (var hostAddress in hostAddresses)
                {
                    if (!string.IsNullOrEmpty(hostAddress) && sessionProvider.InstallingList.ContainsKey(hostAddress))
                    {
                        sessionProvider.InstallingList.Remove(hostAddress);
                    }
                }
            }
        }

        #endregion
    }
}
