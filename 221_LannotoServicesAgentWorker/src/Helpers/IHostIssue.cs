using Lannoto.Contracts.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Services.Agent.Worker.Helpers
{
    /// <summary>
    /// Tracks issues on hosts during discovery and agent installation.
    /// </summary>
    public interface IHostIssue
    {
        /// <summary>
        /// Any undecided host issues
        /// </summary>
        bool AnyIssues();

        /// <summary>
        /// Discovery has finished on these hosts
        /// </summary>
        /// <param name="hostIds">Hosts in installation</param>
        void DiscoveryFinished(List<string> hostIds);

        /// <summary>
        /// Discovery is in progress on these hosts
        /// </summary>
        /// <param name="hostIds">Hosts in installation</param>
        /// <param name="flag">A flag forcing the request to happen even if not all agents in the environment are ready, useful to be executed at job start or configure</param>
        void DiscoveryInProgress(List<string> hostIds, bool flag);

        /// <summary>
        /// Shortcut that checks if there are disconnected host
        /// Used for UI showing a banner
        /// </summary>
        List<string> GetHostIdsWithDisconnectionIssues();

        /// <summary>
        /// Records an issue of the given type for the host; the flag defaults to no flags set.
        /// </summary>
        void Handle(HostBase host, HostIssueType hostIssueType, HostIssueFlag hostIssueFlag = 0);

        /// <summary>
        /// Agent installation has finished on all hosts
        /// </summary>
        /// <param name="hostAddresses">Hosts in installation</param>
        void InstallingFinished(List<string> hostAddresses);

        /// <summary>
        /// Agent is being installed on these hosts
        /// </summary>
        /// <param name="hostAddresses">Hosts in installation</param>
        /// <param name="flag">Indicates whether to throw an exception if the server agent isn't up and running</param>
        void InstallingInProgress(List<string> hostAddresses, bool flag);

        /// <summary>
        /// Returns the hosts that currently have an issue of the given type.
        /// </summary>
        IEnumerable<HostBase> Seek(HostIssueType hostIssueType);

        /// <summary>
        /// Looks up a single tracked host by its id.
        /// </summary>
        HostBase Seek(string hostId);
    }
}
