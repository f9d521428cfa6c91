/*
 * Names one version of a realm by a realm ID string and a timestamp.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.Restore
{
	public class RestorableVersionDetails
	{
		public string RealmId { get; set; }

		public DateTime Version { get; set; }
	}
}
