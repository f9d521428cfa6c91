/*
 * Converts Central Monitoring Console data between several shapes. These are connection input
 * (ConnectionBrief), the full CmcInstanceBrief, the slimmer MinifiedCmcInstanceBrief, the
 * AgentConnectionDetails used to reach an agent, and the summary and host briefs shown to the
 * user. Minify and Unwrap form a pair, but the minified form keeps only Label, Version and
 * ConnectionDetails, so LastAttemptedConnect and Exclude are lost across a round trip. MapBrief
 * builds a placeholder summary with Unknown statuses and no hosts, while MapError fills the
 * statuses from a CmcInstance.
 */
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using System;
using System.Globalization;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class CentralMonitoringConsoleMapper
    {
        /// <summary>
        /// The server address doubles as the instance label. When no attempt time is passed, the
        /// local current time is stamped instead.
        /// </summary>
        public static CmcInstanceBrief Map(
            ConnectionBrief connectionBrief,
            string version = null,
            DateTime? lastAttemptedConnect = null)
        {
            return new CmcInstanceBrief
            {
                Label = connectionBrief.ServerAddress,
                Version = version,
                ConnectionDetails = new CmcConnectionBrief
                {
                    Domain = connectionBrief.Domain,
                    Password = connectionBrief.Password,
                    ServerAddress = connectionBrief.ServerAddress,
                    ServerPort = connectionBrief.ServerPort,
                    Type = connectionBrief.Type,
                    UseIntegratedWindowsSecurity = connectionBrief.UseIntegratedWindowsSecurity,
                    Username = connectionBrief.Username
                },
                LastAttemptedConnect = lastAttemptedConnect.HasValue ? lastAttemptedConnect.Value : DateTime.Now
            };
        }

        public static CmcInstanceBrief Unwrap(MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
        {
            var cmcConnectionBrief = minifiedCmcInstanceBrief.ConnectionDetails;
            // When connection details are absent, the brief is still returned, with null
            // ConnectionDetails and no trimming.
            if (cmcConnectionBrief == null)
            {
                return new CmcInstanceBrief
                {
                    Label = minifiedCmcInstanceBrief.Label,
                    Version = minifiedCmcInstanceBrief.Version,
                    ConnectionDetails = cmcConnectionBrief,
                    LastAttemptedConnect = null
                };
            }
            // Domain may be null and is turned into an empty string. ServerAddress and Username
            // are trimmed without a null check, so they must be present whenever ConnectionDetails
            // is.
            cmcConnectionBrief.Domain = cmcConnectionBrief.Domain == null ? "" : cmcConnectionBrief.Domain.Trim();
            cmcConnectionBrief.ServerAddress = cmcConnectionBrief.ServerAddress.Trim();
            cmcConnectionBrief.Username = cmcConnectionBrief.Username.Trim();
            // LastAttemptedConnect is always reset to null, because the minified form does not
            // carry it.
            return new CmcInstanceBrief
            {
                Label = minifiedCmcInstanceBrief.Label,
                Version = minifiedCmcInstanceBrief.Version,
                ConnectionDetails = cmcConnectionBrief,
                LastAttemptedConnect = null
            };
        }

        public static System.Collections.Generic.List<CmcInstanceBrief> Unwrap(
            System.Collections.Generic.List<MinifiedCmcInstanceBrief> minifiedCmcInstanceBriefs)
        {
            return minifiedCmcInstanceBriefs.Select(Unwrap).ToList();
        }

        /// <summary>
        /// Only Label, Version and ConnectionDetails survive; LastAttemptedConnect and Exclude are
        /// dropped.
        /// </summary>
        public static MinifiedCmcInstanceBrief Minify(CmcInstanceBrief cmcInstanceBrief)
        {
            return new MinifiedCmcInstanceBrief
            {
                Label = cmcInstanceBrief.Label,
                Version = cmcInstanceBrief.Version,
                ConnectionDetails = cmcInstanceBrief.ConnectionDetails
            };
        }

        public static System.Collections.Generic.List<MinifiedCmcInstanceBrief> Minify(
            System.Collections.Generic.List<CmcInstanceBrief> cmcInstanceBriefs)
        {
            return cmcInstanceBriefs.Select(Minify).ToList();
        }

        /// <summary>
        /// ConnectionDetails must be non-null here. The port is turned into an invariant-culture
        /// string, so 8080 becomes "8080". SessionToken is passed on, though Map(ConnectionBrief)
        /// never sets it.
        /// </summary>
        public static AgentConnectionDetails Map(CmcInstanceBrief cmcInstanceBrief)
        {
            return new AgentConnectionDetails
            {
                Domain = cmcInstanceBrief.ConnectionDetails.Domain,
                Password = cmcInstanceBrief.ConnectionDetails.Password,
                ServerAddress = cmcInstanceBrief.ConnectionDetails.ServerAddress,
                ServerPort = cmcInstanceBrief.ConnectionDetails.ServerPort.ToString(CultureInfo.InvariantCulture),
                SessionToken = cmcInstanceBrief.ConnectionDetails.SessionToken,
                Username = cmcInstanceBrief.ConnectionDetails.Username,
                UseIntegratedWindowsSecurity = cmcInstanceBrief.ConnectionDetails.UseIntegratedWindowsSecurity
            };
        }

        public static CmcVersionDetailsBrief Map(VersionDetails versionDetails)
        {
            // A null VersionDetails gives a null brief rather than an empty one.
            return versionDetails != null ? new CmcVersionDetailsBrief { Version = versionDetails.Version } : null;
        }

        /// <summary>
        /// Enum fields are sent as their integer values. A missing licence goes through
        /// LicenseMapper.MapNull, and a present one is mapped with CannotUseLicenseKeyReason.None.
        /// All four backup and offsite times use the same FormatDateTime arguments.
        /// </summary>
        public static CmcHostBrief Map(CmcHost cmcHost)
        {
            return new CmcHostBrief
            {
                ID = cmcHost.ID,
                HostName = cmcHost.HostName,
                HostType = (int)cmcHost.HostType,
                HostLabel = cmcHost.HostLabel,
                HostAddress = cmcHost.HostAddress,
                FailedHostConnectionReason = (int)cmcHost.FailedHostConnectionReason,
                ClusterName = cmcHost.ClusterName,
                LicenseDetails = cmcHost.LicenseDetails == null
                    ? LicenseMapper.MapNull()
                    : LicenseMapper.Map(cmcHost.LicenseDetails, Vmb.SharedContracts.Data.Licensing.CannotUseLicenseKeyReason.None),
                VersionDetails = Map(cmcHost.VersionDetails),
                BackupStatus = (int)cmcHost.BackupStatus,
                LastSuccessfulBackupTime = Utilities.FormatDateTime(cmcHost.LastSuccessfulBackupTime, "", false, false, false),
                LastBackupTime = Utilities.FormatDateTime(cmcHost.LastBackupTime, "", false, false, false),
                OffsiteCopyStatus = (int)cmcHost.OffsiteCopyStatus,
                LastSuccessfulOffsiteCopyTime = Utilities.FormatDateTime(cmcHost.LastSuccessfulOffsiteCopyTime, "", false, false, false),
                LastOffsiteCopyTime = Utilities.FormatDateTime(cmcHost.LastOffsiteCopyTime, "", false, false, false),
                ReconnectRequired = cmcHost.ReconnectRequired
            };
        }

        /// <summary>
        /// Hosts start as an empty list and both statuses as Unknown, so a summary can be shown
        /// before any data has been fetched.
        /// </summary>
        public static CmcInstanceSummaryBrief MapBrief(CmcInstanceBrief cmcInstanceBrief)
        {
            return new CmcInstanceSummaryBrief()
            {
                Label = cmcInstanceBrief.Label,
                BackupLocationStatus = (int)Contracts.Data.CentralMonitoringConsole.BackupLocationStatus.Unknown,
                ConnectionStatus = (int)Contracts.Data.CentralMonitoringConsole.ConnectionStatus.Unknown,
                Hosts = new System.Collections.Generic.List<CmcHostBrief>(),
                Version = null,
                ConnectionDetails = cmcInstanceBrief.ConnectionDetails,
                LastUpdate = cmcInstanceBrief.LastAttemptedConnect.HasValue
                    ? cmcInstanceBrief.LastAttemptedConnect.Value.ToString("dd/MM/yyyy HH:mm:ss")
                    : "",
                Exclude = cmcInstanceBrief.Exclude
            };
        }

        /// <summary>
        /// Unlike MapBrief, the statuses come from cmcInstance and Version from the brief. Hosts is
        /// not set, so it keeps whatever default CmcInstanceSummaryBrief gives it.
        /// </summary>
        public static CmcInstanceSummaryBrief MapError(CmcInstanceBrief cmcInstanceBrief, CmcInstance cmcInstance)
        {
            return new CmcInstanceSummaryBrief()
            {
                Label = cmcInstanceBrief.Label,
                BackupLocationStatus = (int)cmcInstance.BackupLocationStatus,
                ConnectionStatus = (int)cmcInstance.ConnectionStatus,
                Version = cmcInstanceBrief.Version,
                ConnectionDetails = cmcInstanceBrief.ConnectionDetails,
                LastUpdate = cmcInstanceBrief.LastAttemptedConnect.HasValue
                    ? cmcInstanceBrief.LastAttemptedConnect.Value.ToString("dd/MM/yyyy HH:mm:ss")
                    : "",
                Exclude = cmcInstanceBrief.Exclude
            };
        }
    }
}
