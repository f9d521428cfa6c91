/*
 * Declares the calls that open and check a connection to the WAN server and list what it holds for
 * restore. Every call takes a ConnectionDetail. Every call except Authenticate, which returns an
 * AuthenticationResult, returns a RemoteReturn.
 */
using Lannoto.Contracts.BackupServer.Data.Protocol;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.BackupServer.Interfaces.Proxies
{
    public interface IWanHandshakeProxy
    {
        /// <summary>
        /// A read-only property, so callers can read it without a connection.
        /// </summary>
        string ProtocolVersion { get; }

        RemoteReturn TestConnection(ConnectionDetail connectionDetails);

        AuthenticationResult Authenticate(ConnectionDetail connectionDetails);

        /// <summary>
        /// Sends the client's versionNumber and gets back a requiredVersion string.
        /// </summary>
        RemoteReturn OpenConnection(ConnectionDetail connectionDetails, string versionNumber, out string requiredVersion);

        RemoteReturn VerifyAuthenticationToken(ConnectionDetail connectionDetails, out string userAccountId);

        /// <summary>
        /// The server time is a nullable DateTime, so callers must handle null.
        /// </summary>
        RemoteReturn GetServerDateTime(
            ConnectionDetail connectionDetails,
            out DateTime? serverDateTime);

        /// <summary>
        /// The two flags choose whether configured VMs, unconfigured VMs or both are listed.
        /// </summary>
        RemoteReturn GetVmsAvailableForRestore(
            ConnectionDetail connectionDetails,
            List<ClusterVmIdentifier> configuredVms,
            bool getConfiguredVms,
            bool getUnconfiguredVms,
            List<ClusterVmIdentifier> configuredVmsToInclude,
            out List<VirtualMachineRestoreDetails> vmList);

        RemoteReturn GetVirtualMachineRestoreDetails(
            ConnectionDetail connectionDetails,
            string hostId,
            SessionVm sessionVm,
            TimestampType timestampType,
            out VirtualMachineRestoreDetails virtualMachineRestoreDetails);
    }
}
