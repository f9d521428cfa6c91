/*
 * Contract for installing and uninstalling a sub-agent on a node using domain credentials, with
 * progress and completion reported through events. It also reads and writes the stored host
 * credential list in protected form.
 */
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Installers;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Installers
{
    public interface ISubAgentInstallerProvider
    {
        /// <summary>
        /// Both methods return void; cancellation and its reason come back through out parameters,
        /// and completion is announced by the events below.
        /// </summary>
        void InstallSubAgentAsync(string node, string domain, string userName,
            string password, string callbackToken, string hostId, out bool cancelled, out OperationCancelledReason cancelledReason);

		void UninstallSubAgentAsync(string node, string domain,
			string userName, string password, string callbackToken,
			string hostId, out bool cancelled, out OperationCancelledReason cancelledReason);

		event EventHandler<InstallProgressChangedEventArgs> InstallProgressChangedHandler;
        event EventHandler<InstallCompletedEventArgs> InstallCompletedHandler;
        event EventHandler<InstallCompletedEventArgs> UninstallCompletedHandler;

        List<Data.Installers.HostCredentials> UnprotectAndDeserializeHostCredentials();
        /// <summary>
        /// Both lists default to null, so a caller can pass only upserts or only deletions.
        /// </summary>
        void SerializeAndProtectHostCredentials(List<HostDei> hostsToUpsert = null, List<string> hostsToDelete = null);
    }
}
