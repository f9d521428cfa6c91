/*
 * Maps Central Monitoring Console connection, instance, host and version data between proxy,
 * contract and DTO types. Instance briefs move between full and minified forms. Minify keeps the
 * label, version and connection details, and Unwrap rebuilds a full brief after trimming the
 * connection strings in place. Other builders produce agent connection details with the port as an
 * invariant string, and host briefs with enums cast to ints and times formatted through Utilities.
 * Summary briefs come either with fixed Fine statuses and no hosts, or with the statuses reported
 * by a CmcInstance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lannoto.Contracts.Data.CentralMonitoringConsole;
using Lannoto.Contracts.Dto;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Lannoto.Services.Agent.Worker.Helpers;

namespace Lannoto.Services.Agent.Worker.Mappers
{
	public static class CentralMonitoringConsoleMapper
	{
		/// <summary>
		/// Label is taken from ServerAddress. A null lastAttemptedConnect falls back to the current
		/// local time, and Version stays null unless one is passed.
		/// </summary>
		public static CmcInstanceBrief Map(ConnectionBrief connectionBrief, string version = null, DateTime? lastAttemptedConnect = null)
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
				LastAttemptedConnect = lastAttemptedConnect ?? DateTime.Now
			};
		}

		public static CmcInstanceBrief Unwrap(this MinifiedCmcInstanceBrief minifiedCmcInstanceBrief)
		{
			// The connection object is changed in place and then shared by the returned brief, so
			// the minified input also sees the trimmed values.
			CmcConnectionBrief connectionDetails = minifiedCmcInstanceBrief.ConnectionDetails;

			if (connectionDetails != null)
			{
				// Only Domain is guarded: null becomes an empty string and "  corp " becomes
				// "corp". ServerAddress and Username must be non-null here.
				connectionDetails.Domain = connectionDetails.Domain == null ? "" : connectionDetails.Domain.Trim();
				connectionDetails.ServerAddress = connectionDetails.ServerAddress.Trim();
				connectionDetails.Username = connectionDetails.Username.Trim();
			}

			// LastAttemptedConnect and Exclude are not set, so they keep the new brief's defaults.
			return new CmcInstanceBrief
			{
				Label = minifiedCmcInstanceBrief.Label,
				Version = minifiedCmcInstanceBrief.Version,
				ConnectionDetails = connectionDetails
			};
		}

		public static List<CmcInstanceBrief> Unwrap(List<MinifiedCmcInstanceBrief> minifiedCmcInstanceBriefs)
		{
			return minifiedCmcInstanceBriefs.Select(Unwrap).ToList();
		}

		/// <summary>
		/// The connection details object is shared by reference between the two briefs, not copied.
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

		public static List<MinifiedCmcInstanceBrief> Minify(
			List<CmcInstanceBrief> cmcInstanceBriefs)
		{
			return cmcInstanceBriefs.Select(Minify).ToList();
		}

		/// <summary>
		/// ConnectionDetails must be non-null. ServerPort becomes an invariant-culture string, so
		/// 8080 gives "8080".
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

		/// <summary>
		/// Null input gives null, so a host without version details gets a null VersionDetails.
		/// </summary>
		public static CmcVersionDetailsBrief Map(VersionDetails versionDetails)
		{
			if (versionDetails != null)
			{
				return new CmcVersionDetailsBrief
				{
					Version = versionDetails.Version,
				};
			}
			return null;
		}

		/// <summary>
		/// License details go through LicenseMapper.Map with the default CannotUseLicenseKeyReason,
		/// or through LicenseMapper.MapNull when absent. Each timestamp is passed to
		/// Utilities.FormatDateTime with an empty string and three false flags.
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
				LicenseDetails = cmcHost.LicenseDetails != null ? LicenseMapper.Map(cmcHost.LicenseDetails, default(CannotUseLicenseKeyReason)) : LicenseMapper.MapNull(),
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
		/// Builds a placeholder summary before any host data is known: both statuses are Fine, the
		/// host list is empty and Version is null even when the brief has one. LastUpdate is day
		/// first with 24-hour time, uses the current culture's date separator for the slashes, and
		/// is empty when no attempt is recorded.
		/// </summary>
		public static CmcInstanceSummaryBrief MapBrief(CmcInstanceBrief cmcInstanceBrief)
		{
			return new CmcInstanceSummaryBrief
			{
				Label = cmcInstanceBrief.Label,
				BackupLocationStatus = (int)CmcConnectionDetailsStatus.Fine,
				ConnectionStatus = (int)CmcConnectionDetailsStatus.Fine,
				Hosts = new List<CmcHostBrief>(),
				Version = null,
				ConnectionDetails = cmcInstanceBrief.ConnectionDetails,
				LastUpdate = cmcInstanceBrief.LastAttemptedConnect?.ToString("dd/MM/yyyy HH:mm:ss") ?? "",
				Exclude = cmcInstanceBrief.Exclude
			};
		}

		/// <summary>
		/// Takes both statuses from the CmcInstance and keeps the brief's Version. Hosts is left
		/// unset here, unlike MapBrief.
		/// </summary>
		public static CmcInstanceSummaryBrief MapError(CmcInstanceBrief cmcInstanceBrief, CmcInstance cmcInstance)
		{
			return new CmcInstanceSummaryBrief
			{
				Label = cmcInstanceBrief.Label,
				BackupLocationStatus = (int)cmcInstance.BackupLocationStatus,
				ConnectionStatus = (int)cmcInstance.ConnectionStatus,
				Version = cmcInstanceBrief.Version,
				ConnectionDetails = cmcInstanceBrief.ConnectionDetails,
				LastUpdate = cmcInstanceBrief.LastAttemptedConnect?.ToString("dd/MM/yyyy HH:mm:ss") ?? "",
				Exclude = cmcInstanceBrief.Exclude
			};
		}
	}
}
