/*
 * Summarises a manager for display: its address and port (the port as a string), name, MSP name,
 * endpoint counts, and the state of its configuration backups, including the last backup date,
 * which may be null.
 */
using WelleRix.Contracts.Dto.Enums.Common;
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Configuration
{
	public class ManagerDetailsBrief
	{
		public bool ConfigBackupsFailing { get; set; }

		public string Ip { get; set; }

		public string Port { get; set; }

		public bool IsConfigBackupDirSet { get; set; }

		public DateTime? LastBackupDate { get; set; }

		public string ConfigBackupDirectory { get; set; }

		public string ManagerName { get; set; }

		public string MspName { get; set; }

		public EndpointCounts EndpointCounts { get; set; }
	}
}
