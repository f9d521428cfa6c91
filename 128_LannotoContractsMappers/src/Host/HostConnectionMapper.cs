/*
 * Turns a backup agent's connection status and a protocol version comparison result into the host
 * accessibility status shown for that host. A nonzero comparison result wins over any connection
 * status, and statuses not matched below fall back to Connected.
 */
using Lannoto.Contracts.Data.BackupAgents;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Mappers.Host
{
    public static class HostConnectionMapper
    {
        /// <summary>
        /// Only zero in the comparison result counts as matching, so a negative or positive value
        /// both give the mismatch status, whatever the connection status is.
        /// </summary>
        public static HostAccessibilityStatus ToHostConnectionReason(
            this BackupAgentConnectionStatus backupAgentConnectionStatus, int protocolVersionComapareResult)
        {
            if (protocolVersionComapareResult != 0)
            {
                //Protocol version does not match, treated as special case for UI to inform the user
                return HostAccessibilityStatus.BackupAgentProtocolVersionMismatch;
            }

            switch (backupAgentConnectionStatus)
            {
                case BackupAgentConnectionStatus.Success:
                    return HostAccessibilityStatus.Connected;

                // Both a plain failure and an offline agent report the same Disconnected status.
                case BackupAgentConnectionStatus.Failed:
                case BackupAgentConnectionStatus.BackupAgentOffline:
                    return HostAccessibilityStatus.Disconnected;

                // Inbound failures and denied local ports are reported alike as a port that is not
                // open.
                case BackupAgentConnectionStatus.FailedInbound:
                case BackupAgentConnectionStatus.LocalPortDenied:
                    return HostAccessibilityStatus.PortNotOpen;

                case BackupAgentConnectionStatus.FailedAuthentication:
                    return HostAccessibilityStatus.BackupAgentTokenIssue;

                // Any connection status not listed above, including values added later to the
                // enum, is reported as Connected.
                default:
                    return HostAccessibilityStatus.Connected;
            }
        }
    }
}
