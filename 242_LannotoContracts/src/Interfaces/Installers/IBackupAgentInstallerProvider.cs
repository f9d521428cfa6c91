/*
 * Manages stored host credentials and the remote install and uninstall of a backup agent. Progress
 * and completion are published through events. Credentials are read by unprotecting and then
 * deserializing them, and written by serializing and then protecting them.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Installers;

namespace Lannoto.Contracts.Interfaces.Installers
{
    public interface IBackupAgentInstallerProvider
    {
        List<HostCredentials> UnprotectAndDeserializeHostCredentials();
        /// <summary>
        /// Both lists default to null, so a caller can pass only upserts, only deletions, or
        /// neither.
        /// </summary>
        void SerializeAndProtectHostCredentials(List<HostDei> hostsToUpsert = null, List<string> hostsToDelete = null);

        /// <summary>
        /// Although named Async, this returns void. Cancellation and its reason come back through
        /// out parameters.
        /// </summary>
        void InstallBackupAgentAsync(string node, string domain, string userName, string password, string callbackToken, string hostId, out bool cancelled, out OperationCancelledReason cancelledReason);
        void UninstallBackupAgentAsync(string node, string domain, string userName, string password, string callbackToken, string hostId, out bool cancelled, out OperationCancelledReason cancelledReason);

        /// <summary>
        /// Subscribe to these events to observe progress and the install or uninstall outcome.
        /// </summary>
        event EventHandler<InstallProgressChangedEventArgs> InstallProgressChangedHandler;
        event EventHandler<InstallCompletedEventArgs> InstallCompletedHandler;
        event EventHandler<InstallCompletedEventArgs> UninstallCompletedHandler;
    }
}
